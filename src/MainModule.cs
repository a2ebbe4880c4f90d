/*
 * Two small immutable holders: an integer options value that can only be created through
 * FromValue, and a function parameter that pairs a type text with a value text.
 */
namespace Dratara.Racs.Domain.MainModule {
  public class ActionExecutionOptions {
    private ActionExecutionOptions(int value) {
      Value = value;
    }

    public int Value { get; }

    public static ActionExecutionOptions FromValue(int value) {
      return new ActionExecutionOptions(value);
    }
  }

  public class FunctionParameter {
    public FunctionParameter(string type, string value) {
      Type = type;
      Value = value;
    }

    public string Type { get; }
    public string Value { get; }
  }
}
