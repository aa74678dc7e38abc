/*
 * Converts a BPMN document into workflow processes. The XML is deserialized into TDefinitions, and
 * each process element is handed to the ProcessVisitor. The results are gathered into one list in
 * document order. When a main scheme code is given, it renames the first converted process that
 * can be saved and cannot be inlined.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using RenvoVio.Workflow.BpmnPlugin.Model;
using RenvoVio.Workflow.Core.Model;
using System;
namespace RenvoVio.Workflow.BpmnPlugin.Import;

public class BpmnConverter
{
    private readonly ProcessVisitor _processVisitor;

    internal BpmnConverter(ProcessVisitor processVisitor)
    {
      _processVisitor = processVisitor;
    }

    public List<ConvertedProcess> ConvertBpmnDocument(TextReader reader, string mainSchemeCode = null)
    {
      var serializer = new XmlSerializer(typeof(TDefinitions));
      // With DTD processing prohibited, a document that contains a DTD makes the reader throw
      // instead of processing it, and no external resources are resolved.
      var readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
      using var xmlReader = XmlReader.Create(reader, readerSettings);
      var document = (TDefinitions)serializer.Deserialize(xmlReader);
      return ConvertBpmnDocument(document, mainSchemeCode);
    }

    public List<ConvertedProcess> ConvertBpmnDocument(TDefinitions document, string mainSchemeCode = null)
    {
      var graphs = new List<ConvertedProcess>();
      // A null or empty code skips the renaming step entirely.
      bool mainFindFinished = string.IsNullOrEmpty(mainSchemeCode);

      var args = document.RootElement.OfType<TProcess>().ToList();
      foreach (var process in args)
      {
        // The count includes the process itself, so greater than one means another process shares
        // its Name. Example: two processes named Order both get NameAndSequentialNumber, while a
        // lone Invoice gets Name. Processes with null names count as sharing a name.
        var strategy = (args.Count(b => b.Name == process.Name) > 1
            ? ProcessNameStrategy.NameAndSequentialNumber
            : // rename all if it has same name
            ProcessNameStrategy.Name);

        var converted = _processVisitor.ConvertProcess(process, document, strategy);

        if(!mainFindFinished)
        {
          // Only one process in the whole document is renamed: the first match, with earlier
          // processes searched first. After that the flag stops further searching.
          var p = converted.FirstOrDefault(p => !p.ProcessDefinition.CanBeInlined && !p.DontSave);
          if(p != null) 
          {
            p.ProcessDefinition.Name = mainSchemeCode;
            mainFindFinished = true;
          }
        }

        graphs.AddRange(converted);
      }

      return graphs;
    }
}
