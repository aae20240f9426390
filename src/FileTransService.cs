/*
 * Static factory that hands out a new FileTransOwner bound to the given context.
 */
using oaContext;

namespace FileTrans
{
	/// <summary>
	/// Service 的摘要说明。
	/// </summary>
	public class FileTransService
	{
		private FileTransService()
		{
			
		}

		public static IFileTransOwner GetFileTransOwner( IAspxContext context )
		{
			return new FileTransOwner( context );
		}
	}
}
