/*
 * Declares the attachment contract (identity, name, title, path, owning file set, Save and
 * Delete), plus three parameterless exceptions that signal whether a file set or an attachment
 * exists.
 */
using System;

namespace FileTrans
{
	/// <summary>
	/// 附件文件的接口
	/// </summary>
	public interface IFileAttachment
	{
		Guid FileID{ get; }
		//FileSetID
		string FileName{ get; set; }
		string FileTitle{ get; set; }
		string FilePath{ get; set; }
		IFileSet FileSet{ get; }
		//所属传输单

		void Save();
		void Delete();
	}

	public class FileSetNotExistException : Exception
	{
		public FileSetNotExistException()
		{
		}
	}

	public class FileSetExistException : Exception
	{
		public FileSetExistException()
		{}
	}

	public class FileAttachmentNotExistsException : Exception
	{
		public FileAttachmentNotExistsException()
		{}
	}
}
