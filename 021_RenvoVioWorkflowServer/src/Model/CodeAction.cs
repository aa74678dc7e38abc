/*
 * Holds one stored code action: its name, type, async and global flags, using directives and code
 * text.
 */
namespace RenvoVio.WorkflowServer.Model;

using System;

public class CodeAction
{
    public string _id;
    public string Name;
    public string Type;
    public bool IsAsync;
    public bool IsGlobal;
    public string Usings;
    public string ActionCode;
}
