/*
 * Declares a file set: its title, description, sender, receivers, folder, flags and attachments,
 * plus operations to add receivers and attachments, persist it with Insert or Save, delete it, and
 * transmit it to a list of users.
 */
using System;
using System.Collections;

namespace FileTrans
{
	/// <summary>
	/// 传输单接口,附件一个模块包括两个对象,一个传输单(FileSet),一个附件(FileAttachment)
	/// </summary>
	public interface IFileSet
	{
		Guid ID{get;}
		string Title{get; set;}
		string Description{get; set;}
		string Sender{get; set;}
		string PreSender{get; set;}
		ArrayList Receivers{get;}
		bool New{get; set;}
		bool Response{get; set;}
		int FolderID{get;}
		int FileTransID{get; set;}
		DateTime Time{get;}
		ArrayList Attachments{get;}//该文件中的附件

		void SetFolder( int FolderID );
		void AddReceiver( string empid );
		Guid AddAttachment( string filename , string filetitle , string filepath );
		void Delete();
		void Insert();
		void Save();
		bool Transmit( ArrayList sUsers );
	}
}
