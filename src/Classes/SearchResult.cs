/*
 * One search hit: path, filename, archive and data path taken from an index line.
 */
namespace ffxvScout.Classes
{
	public class SearchResult
	{
		public string Path { get; set; }
		public string Filename { get; set; }
		public string Archive { get; set; }
		public string DataPath { get; set; }
	}
}
