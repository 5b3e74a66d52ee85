/*
 * Declares an empty Grid class in the data namespace, with no members.
 */
using PririDex.Common.Grid;
using PririDex.Common.Infrastructure;

namespace PririDex.Infrastructure.Data
{
   public class Grid
   {
   }
}
