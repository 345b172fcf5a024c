/*
 * Sends a file or folder to the user's trash instead of deleting it: Windows goes through the
 * shell file-operation call, macOS moves it into ~/.Trash, and other systems use the freedesktop
 * layout of a files folder plus one .trashinfo record per item.
 */
using System.Runtime.InteropServices;

namespace CVNEngine.Player;

public static class Trash
{
	[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
	private static extern int SHFileOperation(ref SHFILEOPSTRUCT op);

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	private struct SHFILEOPSTRUCT
	{
		public IntPtr hwnd;
		public uint wFunc;
		public string pFrom;
		public string? pTo;
		public ushort fFlags;
		public bool fAnyOperationsAborted;
		public IntPtr hNameMappings;
		public string? lpszProgressTitle;
	}

	/// <summary>Moves a folder, or a single file, to the user's trash.</summary>
	public static void MoveToTrash(string path)
	{
		// Trimming a trailing separator keeps Path.GetFileName from returning an empty name for a
		// path like "dir/".
		path = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
		if (!Directory.Exists(path) && !File.Exists(path))
			throw new DirectoryNotFoundException(path);

		if (OperatingSystem.IsWindows())
			WindowsRecycle(path);
		else if (OperatingSystem.IsMacOS())
			MoveInto(path, Path.Combine(Home, ".Trash"), null);
		else
		{
			// XDG_DATA_HOME overrides the ~/.local/share base.
			var trash = Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME")
				?? Path.Combine(Home, ".local", "share"), "Trash");
			MoveInto(path, Path.Combine(trash, "files"), Path.Combine(trash, "info"));
		}
	}

	private static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

	private static void MoveInto(string path, string trashFiles, string? trashInfo)
	{
		Directory.CreateDirectory(trashFiles);
		var name = Path.GetFileName(path);
		var target = Path.Combine(trashFiles, name);
		// Name clashes get a numbered suffix starting at 2, so "saves" becomes "saves 2", then
		// "saves 3".
		for (int i = 2; Directory.Exists(target) || File.Exists(target); i++)
			target = Path.Combine(trashFiles, $"{name} {i}");

		if (trashInfo != null)
		{
			Directory.CreateDirectory(trashInfo);
			// The record is written before the move and named after the final target so the two
			// stay paired; the stored path is escaped but keeps its slashes.
			File.WriteAllText(Path.Combine(trashInfo, Path.GetFileName(target) + ".trashinfo"),
				$"[Trash Info]\nPath={Uri.EscapeDataString(path).Replace("%2F", "/")}\n" +
				$"DeletionDate={DateTime.Now:yyyy-MM-ddTHH:mm:ss}\n");
		}
		try { Directory.Move(path, target); }
		catch when (trashInfo != null)
		{
			// A folder that wasn't moved leaves no entry behind in the trash.
			File.Delete(Path.Combine(trashInfo, Path.GetFileName(target) + ".trashinfo"));
			throw;
		}
	}

	private static void WindowsRecycle(string path)
	{
		//pFrom ends with double null as required
		var op = new SHFILEOPSTRUCT { wFunc = 3, pFrom = path + "\0\0", fFlags = 0x0004 | 0x0010 | 0x0040 | 0x0400 };
		int code = SHFileOperation(ref op);
		// Both the return code and the aborted flag are checked, as either can mean the item
		// stayed in place.
		if (code != 0 || op.fAnyOperationsAborted)
			throw new IOException($"Windows couldn't move the folder to the Recycle Bin (code {code}).");
	}
}
