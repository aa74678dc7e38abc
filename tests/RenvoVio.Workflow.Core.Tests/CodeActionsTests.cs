/*
 * Compiles a scheme's C# code actions, code conditions and transition expressions into invokers,
 * then calls them by name against a process instance and checks what they did to its parameters.
 * Every test starts from the two-activity scheme built by CreateScheme and adds its own code or
 * transitions. CompileCodeActions has two overloads. The one taking the whole definition throws
 * CodeActionsCompilationException on any error. The one taking usings and a list reports errors by
 * name through its out argument. With its flag true it returns an invoker built from the entries
 * that did compile; with the flag false it returns null.
 */
using RenvoVio.Workflow.Core.CodeActions;
using RenvoVio.Workflow.Core.Fault;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Model.Builder;
using RenvoVio.Workflow.Core.Runtime;
using Xunit;

namespace RenvoVio.Workflow.Core.Tests;

public class CodeActionsTests
{
    /// <summary>
    /// Returns the builder rather than the definition, so each test can still add code actions or
    /// transitions; ProcessDefinition read earlier reflects those later additions.
    /// </summary>
    private static IProcessDefinitionBuilder CreateScheme()
    {
        var builder = ProcessDefinitionBuilder.Create("Invoice");
        builder.CreateActivity("Draft").State("Draft").Initial();
        builder.CreateActivity("Approved").State("Approved").Final();
        builder.CreateParameter("Amount", typeof(long));
        return builder;
    }

    /// <summary>
    /// A new runtime and random ids are enough here: the invokers only read and write the
    /// instance's parameters.
    /// </summary>
    private static ProcessInstance CreateInstance(ProcessDefinition pd, WorkflowRuntime runtime) =>
        ProcessInstance.Create(runtime, Guid.NewGuid(), Guid.NewGuid(), pd);

    [Fact]
    public async Task SchemeCodeActionAndConditionRunOnAnInstance()
    {
        var builder = CreateScheme();
        // The common usings are added to every code body, which is what lets SetAmount call
        // CultureInfo without qualifying it.
        builder.SetCommonUsings("System.Globalization");
        builder.CreateCodeAction("SetAmount")
            .Code("processInstance.SetParameter(\"Amount\", long.Parse(parameter, CultureInfo.InvariantCulture));");
        builder.CreateCodeCondition("IsBig").Code("return processInstance.GetParameter<long>(\"Amount\") > 100;");
        // Async() marks the body as asynchronous, so it may await and use the token argument, and
        // it can only be reached through InvokeActionAsync.
        builder.CreateCodeAction("MarkRuntime").Async()
            .Code("await Task.Delay(1, token);\nprocessInstance.SetParameter(\"By\", runtime.Id + \"/\" + parameter);");
        var pd = builder.ProcessDefinition;
        var runtime = new WorkflowRuntime(Guid.NewGuid());
        var pi = CreateInstance(pd, runtime);

        var invoker = CodeActionsCompiller.CompileCodeActions(pd, Guid.NewGuid());

        // SetAmount parses "150" into 150L, so IsBig's 150 > 100 is true; after "50" it compares
        // 50 > 100 and is false.
        invoker.InvokeAction("SetAmount", pi, runtime, "150");
        Assert.Equal(150L, pi.GetParameter<long>("Amount"));
        Assert.True(invoker.InvokeCondition("IsBig", pi, runtime, null));
        invoker.InvokeAction("SetAmount", pi, runtime, "50");
        Assert.False(invoker.InvokeCondition("IsBig", pi, runtime, null));

        Assert.True(invoker.IsActionAsync("MarkRuntime"));
        // By is not declared in the scheme, so the action's SetParameter stores it as a new
        // parameter on the instance.
        await invoker.InvokeActionAsync("MarkRuntime", pi, runtime, "p", CancellationToken.None);
        Assert.Equal(runtime.Id + "/p", pi.GetParameter<string>("By"));

        // A name is found only with its own kind: sync/async and action/condition.
        Assert.Throws<NotImplementedException>(() => invoker.InvokeAction("MarkRuntime", pi, runtime, null));
        Assert.Throws<NotImplementedException>(() => invoker.InvokeAction("IsBig", pi, runtime, null));
    }

    [Fact]
    public void BrokenCodeActionIsReportedByNameAndOthersStillCompile()
    {
        var builder = CreateScheme();
        builder.CreateCodeAction("Good").Code("processInstance.SetParameter(\"Amount\", 7L);");
        // The second line's fifth column is the semicolon with nothing before it, which is the
        // position the error text reports below.
        builder.CreateCodeAction("Broken").Code("var x = 1;\nx = ;");
        builder.CreateCodeCondition("AlsoGood").Code("return parameter == \"yes\";");
        var pd = builder.ProcessDefinition;

        // The definition overload fails as a whole, but its Errors map holds only the broken name,
        // so the two valid bodies compiled without error.
        var failure = Assert.Throws<CodeActionsCompilationException>(() => CodeActionsCompiller.CompileCodeActions(pd, Guid.NewGuid()));
        Assert.Equal(new[] { "Broken" }, failure.Errors.Keys);
        Assert.Contains("Broken", failure.Message);

        // With the flag true the same input yields a usable invoker; the broken action is simply
        // left out of it.
        var invoker = CodeActionsCompiller.CompileCodeActions(pd.CodeActionsCommonUsings, pd.CodeActions, "Invoice", true, out var errors);

        Assert.Equal(new[] { "Broken" }, errors.Keys);
        // The line is counted within the code action body, not the generated file.
        Assert.StartsWith("Line 2, column 5:", errors["Broken"]);
        Assert.False(invoker.ExistsAction("Broken"));
        var runtime = new WorkflowRuntime(Guid.NewGuid());
        var pi = CreateInstance(pd, runtime);
        invoker.InvokeAction("Good", pi, runtime, null);
        Assert.Equal(7L, pi.GetParameter<long>("Amount"));
        Assert.True(invoker.InvokeCondition("AlsoGood", pi, runtime, "yes"));
    }

    [Fact]
    public void DuplicateCodeActionNamesAreReportedAndTheRestCompiled()
    {
        var builder = CreateScheme();
        builder.CreateCodeAction("Good").Code("return;");
        var pd = builder.ProcessDefinition;
        // The copy holds only Good; Twin is added to the builder afterwards and appended twice, so
        // the list carries one name two times.
        var twins = new List<CodeActionDefinition>(pd.CodeActions);
        builder.CreateCodeCondition("Twin").Code("return true;");
        twins.Add(pd.CodeActions.Last());
        twins.Add(pd.CodeActions.Last());

        // Null common usings are accepted.
        var invoker = CodeActionsCompiller.CompileCodeActions(null, twins, "Invoice", true, out var errors);

        // Neither copy of a repeated name is compiled, while the unrelated Good action still is.
        Assert.Contains("more than once", errors["Twin"]);
        Assert.True(invoker.ExistsAction("Good"));
        Assert.False(invoker.ExistsCondition("Twin"));
        // With the flag false, any error, including a duplicate name, makes the call return null
        // instead of a partial invoker.
        Assert.Null(CodeActionsCompiller.CompileCodeActions(null, twins, "Invoice", false, out _));
    }

    [Fact]
    public async Task ExpressionConditionEvaluatesBothWays()
    {
        var builder = CreateScheme();
        var pd = builder.ProcessDefinition;
        builder.CreateTransition("Big", pd.FindActivity("Draft"), pd.FindActivity("Approved"))
            .Conditional().CreateExpression("@Amount > 100");
        // SmallOrRush is true when Amount is not above 100, or when Note equals "rush".
        builder.CreateTransition("SmallOrRush", pd.FindActivity("Draft"), pd.FindActivity("Approved"))
            .Conditional().CreateExpression("@Amount > 100").Inverted()
            .CreateExpression("@Note = \"rush\"").ConcatConditionsByOr();
        var pi = CreateInstance(pd, new WorkflowRuntime(Guid.NewGuid()));

        // What the builder compiles when it prepares a scheme; the executor then invokes it by
        // transition name.
        var invoker = ExpressionsCompiler.CompileExpressions(pd);

        pi.SetParameter("Amount", 150L);
        Assert.True(await invoker.InvokeAsync("Big", pi));
        // At 150 the inverted part is false and Note is still unset, so that comparison is false
        // too and the whole expression is false.
        Assert.False(await invoker.InvokeAsync("SmallOrRush", pi));

        pi.SetParameter("Amount", 50L);
        Assert.False(await invoker.InvokeAsync("Big", pi));
        Assert.True(await invoker.InvokeAsync("SmallOrRush", pi));

        pi.SetParameter("Amount", 150L);
        pi.SetParameter("Note", "rush");
        // Amount is above 100 again, but Note equal to "rush" makes the second part, and so the
        // Or, true.
        Assert.True(await invoker.InvokeAsync("SmallOrRush", pi));
    }
}
