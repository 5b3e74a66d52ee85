/*
 * Requests SVG icons by name together with a hash; the response returns XML data and a hash.
 */
namespace PririDex.Common.Requests
{
	public class SvgIconNamesRequest
	{
        public string Hash { get; set; }
        public List<string> SvgIconNames { get; set; }
    }

	public class SvgIconsResponse
	{
		public string XmlData { get; set; }
		public string Hash { get; set; }
	}
}
