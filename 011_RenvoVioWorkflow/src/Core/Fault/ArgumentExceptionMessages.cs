/*
 * Formats the message for a non-positive argument, naming the argument and its value; it performs
 * no check itself.
 */
namespace RenvoVio.Workflow.Core.Fault
{
    public static class ArgumentExceptionMessages
    {
        public static string ArgumentMustBePositive(string argumentName, int argumentValue)
        {
            return string.Format("The value of the argument '{0}' must be positive. The current value is: {1}.", argumentName, argumentValue);
        }
    }
}
