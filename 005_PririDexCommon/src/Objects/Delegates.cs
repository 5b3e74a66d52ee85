namespace PririDex.Common.Objects;

/// <summary>
/// Holder for shared async handler delegate types; not meant to be instantiated.
/// </summary>
public abstract class Delegates {
   protected Delegates() { }

   public delegate Task AsyncEventHandler<in TEventArgs>(object sender, TEventArgs e);
   public delegate Task AsyncRefEventHandler<in TEventArgs>(object sender, TEventArgs e);
   public delegate Task AsyncSingleEventHandler<in TEventArgs>(TEventArgs e);
}
