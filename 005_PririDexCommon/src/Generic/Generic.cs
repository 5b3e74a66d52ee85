/*
 * Base type that gives the request classes a string Id and a string Name.
 */
namespace PririDex.Common.Generic
{
    public class Generic
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }
}
