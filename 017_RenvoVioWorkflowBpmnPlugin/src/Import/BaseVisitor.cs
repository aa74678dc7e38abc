/*
 * Gives every visitor its converter settings, creating defaults on first use.
 */
namespace RenvoVio.Workflow.BpmnPlugin.Import;

public abstract class BaseVisitor
{
    private BpmnConverterSettings _settings;
    /// <summary>
    /// After SetSettings(null), the first read also creates the defaults.
    /// </summary>
    protected BpmnConverterSettings Settings => _settings ??= new BpmnConverterSettings();

    internal void SetSettings(BpmnConverterSettings settings)
    {
      _settings = settings;
    }
}
