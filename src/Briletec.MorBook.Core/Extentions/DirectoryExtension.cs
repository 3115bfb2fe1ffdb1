using System.IO;

namespace Briletec.MorBook.Core.Extentions
{

	public static class DirectoryExtension
	{
		/// <summary>
		/// Get directory path. Create directory (if not exist).
		/// </summary>
		/// <param name="path">The path to directory.</param>
		/// <returns>Path to directory.</returns>
		public static string GetOrCreateDirectory(this string path)
		{
			if (!Directory.Exists(path))
			{
				Directory.CreateDirectory(path);
			}
			return path;
		}

		/// <summary>
		/// Is the path a network (UNC) path.
		/// </summary>
		/// <param name="path">The path.</param>
		/// <returns>True for \\server\share paths.</returns>
		public static bool IsUncPath(string path)
		{
			return System.Uri.TryCreate(path, System.UriKind.Absolute, out var uri) && uri.IsUnc;
		}
	}
}
