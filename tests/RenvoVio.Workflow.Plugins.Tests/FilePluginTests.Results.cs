using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace RenvoVio.Workflow.Plugins.Tests;

/// <summary>
/// What the file and folder steps leave behind: the file written and the folder lists set.
/// </summary>
public partial class FilePluginTests
{
    [Fact]
    public async Task FileWriteOverALongerFileLeavesOnlyTheNewText()
    {
        // The old text is longer than the new one, so unless the file is truncated its tail would
        // remain. OpenOrCreate by itself does not truncate.
        File.WriteAllText(At("note.txt"), "a much longer old text");
        var scheme = Chain("Overwrite", ("Write", new (string, object)[]
        {
            ("FileWrite", new { Path = At("note.txt"), Text = "new", FileMode = "OpenOrCreate", FileAccess = "Write", FileShare = "None" }),
        }));
        await RunAsync(scheme, async (runtime, code) =>
        {
            var processId = Guid.NewGuid();
            await runtime.CreateInstanceAsync(code, processId);
            Assert.Equal("Done", await runtime.GetCurrentActivityNameAsync(processId));
            Assert.Equal("new", File.ReadAllText(At("note.txt")));
        });
    }

    [Fact]
    public async Task DirectoryGetFilesGivesEachGroupItsOwnFoldersKeyedByFolderName()
    {
        foreach (var name in new[] { "in/a", "in/b", "out/c" })
        {
            Directory.CreateDirectory(At(name));
            File.WriteAllText(At(name + "/file.txt"), name);
        }
        var scheme = Chain("Folders", ("List", new (string, object)[]
        {
            ("DirectoryGetFiles", new { DirectoryGetFiles = $"{At("in/a")}, {At("in/b")} => Inputs; {At("out/c")} => Outputs", IdentifyByFullName = "false",
                ParameterPurpose = "Persistence", SubDirectory = "true", MaskSubDirectories = "*", MaskFiles = "*" }),
        }));
        await RunAsync(scheme, async (runtime, code) =>
        {
            var processId = Guid.NewGuid();
            await runtime.CreateInstanceAsync(code, processId);
            var instance = await runtime.GetProcessInstanceAndFillProcessParametersAsync(processId);
            Assert.Equal("Done", instance.CurrentActivityName);
            var inputs = instance.GetParameter<Dictionary<string, List<string>>>("Inputs");
            // Dictionary order is not guaranteed, so the keys are sorted before comparing.
            Assert.Equal(new[] { "a", "b" }, inputs.Keys.OrderBy(k => k, StringComparer.Ordinal));
            Assert.Equal(new[] { At("in/a/file.txt") }, inputs["a"]);
            var outputs = Assert.Single(instance.GetParameter<Dictionary<string, List<string>>>("Outputs"));
            Assert.Equal(("c", At("out/c/file.txt")), (outputs.Key, Assert.Single(outputs.Value)));
        });
    }
}
