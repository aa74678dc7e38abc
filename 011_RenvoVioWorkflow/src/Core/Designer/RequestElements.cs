/*
 * Lists the element names a designer request may carry, such as operation, scheme code and paging
 * values; notcorrect is the zero default.
 */
namespace RenvoVio.Workflow.Core.Designer
{
    public enum RequestElements
    {
        notcorrect,
        operation,
        schemecode,
        schemeid,
        processid,
        data,
        category,
        type,
        value,
        name,
        newschemecode,
        expression,
        pagingindex,
        pagingsize,
        processidforrequest,
        expressiontype,
        TenantId
    }
}
