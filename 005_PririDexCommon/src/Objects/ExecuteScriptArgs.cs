/*
 * Holds the values for one script run; only Script and Command default to empty strings, the other
 * references start null.
 */
namespace PririDex.Common.Objects;

public class ExecuteScriptArgs {
   public object Sender { get; set; }
   public string Generic { get; set; }
   public string CallBackId { get; set; }
   public Dictionary<string, object> Vars { get; set; }
   public object Origin { get; set; }
   public bool IsBackground { get; set; }
   public string Script { get; set; } = string.Empty;
   public string Command { get; set; } = string.Empty;
}
