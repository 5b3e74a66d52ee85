/*
 * Declares an abstract class whose one static initializer method has an empty body.
 */
namespace PririDex.Infrastructure.Data
{
   public abstract class LanguageResources
   {
      public static void InitializeLanguageResource()
      {
      }
   }
}
