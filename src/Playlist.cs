/*
 * Declares a playlist type whose add, delete, clear, load and save methods have empty bodies and
 * do nothing.
 */
using System.Windows.Forms;

namespace GbaSPCBuilder
{
	public class Playlist
	{
		public Playlist()
		{
		}

		public void AddFile(string name)
		{
		}

		public void DeleteFile(string name)
		{
		}

		public void ClearFiles()
		{
		}

		public void Load()
		{
		}

		public void Save()
		{
		}
	}
}
