/*
 * Stores and queries file sets in the FileTransSet table, where each row is one receiver's copy of
 * a set, keyed by FileSetID (this instance's Guid), receiver and FileTransID. New sets come from
 * the public constructor; the static query methods fill instances through the private constructor
 * from reader rows. Each public write opens a connection from context.dbstrEIPDb and begins a
 * transaction. It then calls a private overload that takes that connection and transaction, and
 * commits, or rolls back and rethrows. The _receivers list drives the writes: InternalInsert
 * writes one row per entry, while InternalUpdate uses only the first entry. Paged reads fetch TOP
 * pageSize*(pageNum+1) rows and skip the first pageSize*pageNum on the client.
 */
using System;
using System.Collections;
using System.Data.SqlClient;
using System.Text;
using oaContext;

namespace FileTrans
{
    //File Class
	internal class FileSet : IFileSet
	{	
		#region private constant
        /// <summary>
        /// Column names shared by the SQL texts below and by the reader lookups that fill the
        /// fields, so a change here affects both the queries and the mapping.
        /// </summary>
        private const string SENDDATE = "FileSetDate";
        private const string SENDERID = "cSenderID";
        private const string RECEIVERID = "cReceiverID";
        private const string TITLE = "FileSetTitle";
        private const string DESCRIPTION = "FileSetDescription";
        /// <summary>
        /// The {0} is filled by string.Format with a day count before the command is built. With
        /// day = 30, only the current user's rows sent more than 30 days before the server's
        /// current time are returned.
        /// </summary>
        private const string GETFILESETBEFORE = "select "
            + " FileSetID,"
            + TITLE + ","
            + DESCRIPTION + ","
            + SENDDATE + ","
            + SENDERID + ","
            + "cPreSender,"
            + "cReceiverID,"
            + "bNew,"
            + "FolderID,"
            + "bResponsed,"
            + "FileTransID from FileTransSet "
            + " where DateAdd(day,{0},FileSetDate) < GetDate()"
            + " and cReceiverID = @userid";

        //Sql Statement

        private const string EXISTFILESINFOLDER = "select count(*) from FileTransSet where FolderID = @id";

        /// <summary>
        /// Counts rows of a set for every receiver. Delete uses it to learn whether any receiver
        /// still holds the set after the current user's rows are removed.
        /// </summary>
        private const string EXISTFILESET1 = "select count(*) from FileTransSet where FileSetID = @id";

        /// <summary>
        /// Counts rows of a set for a single receiver. Both ExistFileSet with a user id and
        /// ExistTransmitFile use this text.
        /// </summary>
        private const string EXISTFILESET = "select count(*) from FileTransSet where FileSetID = @id and cReceiverID = @userid";

        private const string EXISTTRANSMITFILESET = "select count(*) from FileTransSet where FileSetID = @id and cReceiverID = @userid";

        private const string GETFILESETSQL = "select "
			+ " FileSetID,"
			+ TITLE + ","
			+ DESCRIPTION + ","
			+ SENDDATE + ","
			+ SENDERID + ","
            + "cPreSender,"
			+ "cReceiverID,"
            + "bNew,"
            + "FolderID,"
            + "bResponsed,"
            + "FileTransID from FileTransSet "
			+ " where FolderID = @id";

        /// <summary>
        /// The {0} after Top receives pageSize*(pageNum+1) from the caller. The caller then appends
        /// an ORDER BY clause after the receiver filter.
        /// </summary>
        private const string GETFILESETSQLWITHPAGING = "select Top {0} "
            + " FileSetID,"
            + TITLE + "," 
            + DESCRIPTION + ","
            + SENDDATE + "," 
            + SENDERID + ","
            + "cPreSender,"
            + "cReceiverID,"
            + "bNew,"
            + "FolderID,"
            + "bResponsed,"
            + "FileTransID from FileTransSet "
			+ " where FolderID = @id"
            + " and cReceiverID=@receiverid" ;

        /// <summary>
        /// Callers append a where fragment made of " and ..." conditions, so the fragment continues
        /// this where clause instead of starting a new one.
        /// </summary>
        private const string SEARCHFILESETSQLCOUNT = "select count(*) from FileTransSet"
			+ " where cReceiverID = @userid"
            ;

        /// <summary>
        /// Paged search text. The caller appends the where fragment and ORDER BY, and then
        /// string.Format puts the row limit into {0}.
        /// </summary>
        private const string SEARCHFILESETSQLWITHPAGING = "select Top {0} "
            + " FileSetID,"
            + TITLE + "," 
            + DESCRIPTION + ","
            + SENDDATE + "," 
            + SENDERID + ","
            + "cPreSender,"
            + "cReceiverID,"
            + "bNew,"
            + "FolderID,"
            + "bResponsed,"
            + "FileTransID from FileTransSet "        
			+ " where cReceiverID=@receiverid" ;

        private const string SEARCHORDER = " order by FileSetDate desc";

        /// <summary>
        /// FileSetID is not selected because the caller already holds the guid. If several
        /// receivers hold the set, only the first row read is used.
        /// </summary>
        private const string FINDSQL = "select "
			+ TITLE + "," 
			+ DESCRIPTION + ","
			+ SENDDATE + "," 
			+ SENDERID + ","
            + "cPreSender,"
			+ "cReceiverID,"
            + "bNew,"
            + "FolderID,"
            + "bResponsed,"
            + "FileTransID from FileTransSet "
			+ " where FileSetID = @id";

        /// <summary>
        /// Same as FINDSQL but limited to one receiver, so the loaded values come from that
        /// receiver's own row.
        /// </summary>
        private const string FINDSQLBYRECV = "select "
            + TITLE + ","
            + DESCRIPTION + ","
            + SENDDATE + ","
            + SENDERID + ","
            + "cPreSender,"
            + "cReceiverID,"
            + "bNew,"
            + "FolderID,"
            + "bResponsed,"
            + "FileTransID from FileTransSet "
            + " where FileSetID = @id and cReceiverID=@recv";

        /// <summary>
        /// Lists the receivers that one forwarder (cPreSender) reached in one transfer round
        /// (FileTransID) of a set.
        /// </summary>
        private const string GETRECEIVERS = "select "
			+ RECEIVERID 
			+ " from FileTransSet where FileSetID = @id" 
            + " and cPreSender = @sender"
            + " and fileTransID = @fileTransID";

        /// <summary>
        /// isnull turns "no rows yet" into 0, so the first insert for a new set gets FileTransID 1.
        /// </summary>
        private const string GETMAXFILETRANSID = "select isnull(max(FileTransID),0) as MAXID from FileTransSet where FileSetID = @id";

        /// <summary>
        /// Values are positional, so the table's column order must match this list. The stored date
        /// comes from the server's GetDate(), not from _datetime.
        /// </summary>
        private const string INSERTSQL = "insert into FileTransSet values"
			+ " (@id,@title,@description,"
			+ " GetDate(),@sender,@presender,@receiver,"
            + "@bNew,@folder,@bResponse,@fileTransID)";

        /// <summary>
        /// Only the new flag, folder and response flag are written. Title, description and dates
        /// are never updated. A row must match the set, the receiver and the sender.
        /// </summary>
        private const string UPDATESQL = "update FileTransSet set "
			+ "bNew=@bNew,"
            + "FolderID = @folder,"
            + "bResponsed= @bResponse"
			+ " where FileSetID = @id"
			+ " and cReceiverID = @userid"
			+ " and cSenderID = @sender";

        /// <summary>
        /// Removes only the given user's rows of a set. Other receivers' copies stay.
        /// </summary>
        private const string DELETESQL = "delete from FileTransSet where FileSetID = @id and cReceiverID = @userid";

        /// <summary>
        /// Moves every row one user has in a folder to another folder.
        /// </summary>
        private const string UPDATEFOLDERSSQL = "update FileTransSet set FolderID = @newfolder"
            + " where FolderID = @oldfolder and cReceiverID = @userid";

        /// <summary>
        /// {0} receives the OR list built by GetORFilesSQL. The parentheses keep the OR terms from
        /// binding ahead of the receiver filter, which would otherwise let other users' rows match.
        /// </summary>
        private const string UPDATEFOLDERSFORFILESSQL = "update FileTransSet set FolderID = @newfolder"
            + " where ({0}) and cReceiverID = @userid";

		#endregion

		#region private member
        //eipcontext
        private IAspxContext _context;

        //Fileset guid
        private Guid _guid;
        
        //Fileset title
        private string _title;

        //Fileset description
        private string _description;

        //Sendser receiver Name
        private string _sender;
        
        //The orgin sender;
        private string _presender;

        //ReceiverList
        private ArrayList _receivers;

        /// <summary>
        /// Written to and read from the bNew column.
        /// </summary>
        private bool _bNew;

        /// <summary>
        /// Written to and read from the bResponsed column.
        /// </summary>
        private bool _bResponse;
        
        //Send datetime
        private DateTime _datetime;

        //FolerID
        private int _folder;

        //AttachmentList
        private ArrayList _attachments;

        //filetransid
        private int _filetransid;
		#endregion

        #region construct Function
        /// <summary>
        /// Builds a set that has not been stored. The id is fresh, the lists are empty and the
        /// folder is the unhandled folder. _filetransid stays 0 here because InternalInsert
        /// computes its own FileTransID and does not write it back.
        /// </summary>
        public FileSet(IAspxContext context, string title)
        {
            _context = context;
            _title = title;
            // A fresh Guid gives every constructed set its own FileSetID, which the private Insert
            // checks against existing rows.
            _guid = System.Guid.NewGuid();
            _description = string.Empty;

            _attachments = new ArrayList();
            _folder = FileFolder.UNHANDLEFORLDERID;
            _sender = string.Empty;
            _receivers = new ArrayList();
            // This local time is only kept in memory. The stored row takes the server's GetDate()
            // instead.
            _datetime = System.DateTime.Now;
            _bNew = false;
            _bResponse = false;
            _filetransid = 0;
            _presender = string.Empty;
        }

        /// <summary>
        /// Used by the loaders, which assign the guid and the row values afterwards. _attachments
        /// stays null, so AddAttachment and Insert on a loaded instance need a list that this
        /// constructor does not create.
        /// </summary>
        private FileSet(IAspxContext context)
        {
            _context = context;
            _title = null;
            _guid =System.Guid.Empty;
            _description = string.Empty;
            _attachments = null;
            _folder = FileFolder.UNHANDLEFORLDERID;
            _sender = string.Empty;
            _receivers = new ArrayList();
            _bNew = false;
            _bResponse = false;
            _filetransid = 0;
            _presender = string.Empty;
        }
        #endregion
		
		#region IFileSet 成员

        /// <summary>
        /// The FileSetID shared by every receiver row of this set.
        /// </summary>
        public System.Guid ID
        {
            get
            {
                return _guid; 
            }
        }

		public string Title
		{
			get	
            { 
                return _title; 
            }
			set 
            { 
                _title = value; 
            }
		}

        public string Description
        {
            get 
            { 
                return _description; 
            }
            set 
            { 
                _description = value; 
            }
        }

        /// <summary>
        /// Returns the live list, not a copy. Attachments added to it are saved when Insert runs.
        /// On loaded instances it is null.
        /// </summary>
        public ArrayList Attachments
		{
			get	
            { 
                return _attachments; 
            }
		}

        public string Sender
        {
            get
            {
                return _sender;
            }
            set
            {
                _sender = value;
            }
        }

        public string PreSender
        { 
            get
            {
                return _presender;
            }
            set
            {
                _presender = value;
            }
        }

        /// <summary>
        /// Reads the database on each call rather than returning _receivers. It matches rows with
        /// this guid, cPreSender equal to PreSender and FileTransID equal to FileTransID, so it
        /// lists the receivers of one forwarding round.
        /// </summary>
        public ArrayList Receivers
        {
            get
            {
                ArrayList reveivers = new ArrayList();
                SqlConnection conn = new SqlConnection(_context.dbstrEIPDb);
                conn.Open();
                SqlCommand sqlCommand = new SqlCommand(GETRECEIVERS, conn);
                SqlParameter parID = new SqlParameter("@id", System.Data.SqlDbType.UniqueIdentifier, 32);
                parID.Value = _guid;
                SqlParameter parSender = new SqlParameter("@sender", System.Data.SqlDbType.NVarChar, 50);
                parSender.Value = _presender;
                SqlParameter parFileTransID = new SqlParameter("@fileTransID",System.Data.SqlDbType.NVarChar,50);
                parFileTransID.Value = _filetransid ;
                sqlCommand.Parameters.Add(parID);
                sqlCommand.Parameters.Add(parSender);
                sqlCommand.Parameters.Add(parFileTransID);
                SqlDataReader sqlDataReader = sqlCommand.ExecuteReader();
                while (sqlDataReader.Read())
                {
                    // Each receiver id is read by the RECEIVERID column name and added in the
                    // order the server returns the rows.
                    string receiver = (string)sqlDataReader[RECEIVERID];
                    reveivers.Add(receiver);
                }
                sqlDataReader.Close();
                conn.Close();
                return reveivers;
            }
        }

        public bool New
        {
            get
            {
                return _bNew;
            }
            set
            {
                _bNew = value;
            }
        }

        public bool Response
        {
            get
            {
                return _bResponse;
            }
            set
            {
                _bResponse = value;
            }
        }

        public int FolderID
        {
            get
            {
                return _folder;
            }
            set
            {
                _folder = value;
            }
        }

        public int FileTransID
        {
            get
            {
                return _filetransid;
            }
            set
            {
                _filetransid = value;
            }
        }

        public DateTime Time
        {
            get
            {
                return _datetime;
            }
        }

        /// <summary>
        /// There is no duplicate check. The same id added twice makes InternalInsert write two rows
        /// for that receiver.
        /// </summary>
        public void AddReceiver(string empid)
        {
            _receivers.Add(empid);
        }

        /// <summary>
        /// Changes only the in-memory folder. Save, Transmit or Insert must run to store it.
        /// </summary>
        public void SetFolder(int FolderID)
        {
            _folder = FolderID;
        }

        /// <summary>
        /// The attachment is bound to this set and kept only in memory until Insert saves it inside
        /// the insert transaction. The returned FileID identifies that attachment.
        /// </summary>
        public Guid AddAttachment(string filename, string filetitle, string filepath)
        {
            FileAttachment file = new FileAttachment(this._context, this);
            file.FileName = filename;
            file.FileTitle = filetitle;
            file.FilePath = filepath;
            _attachments.Add(file);
            return file.FileID;
        }

        /// <summary>
        /// Stores a new set. The attachment saves and the receiver rows share one transaction, so a
        /// failure in any of them undoes all of them.
        /// </summary>
        public void Insert()
        {
            SqlConnection conn = null;
            SqlTransaction trans = null;
            try
            {
                conn = new SqlConnection(_context.dbstrEIPDb);
                conn.Open();
                trans = conn.BeginTransaction();
                foreach (FileAttachment file in _attachments)
                    file.Save(conn, trans);
                // Throws FileSetExistException when any row with this guid already exists. The
                // catch below then rolls back the attachment saves made above.
                Insert(conn, trans);
                trans.Commit();
            }
            catch (Exception e)
            {
                // trans is null when opening the connection or beginning the transaction failed,
                // so there is nothing to roll back.
                if (trans != null) trans.Rollback();
                throw e;
            }
            finally
            {
                if (conn != null) conn.Close();
            }
        }

        /// <summary>
        /// Updates the flags and folder of the row belonging to the first entry of _receivers.
        /// GetFileSet and GetFileSetByRecv set that entry to the current employee.
        /// </summary>
        public void Save()
        {
            SqlConnection conn = null;
            SqlTransaction trans = null;

            try
            {
                conn = new SqlConnection(_context.dbstrEIPDb);
                conn.Open();
                trans = conn.BeginTransaction();
                Save(conn, trans);
                trans.Commit();
            }
            catch (Exception e)
            {
                if (trans != null) trans.Rollback();
                throw e;
            }
            finally
            {
                if (conn != null) conn.Close();
            }
        }

        /// <summary>
        /// Removes the current employee's rows of this set. The attachments are deleted only when
        /// no receiver holds the set anymore.
        /// </summary>
        public void Delete()
        {
            SqlConnection conn = null;
            SqlTransaction trans = null;
            try
            {
                conn = new SqlConnection(_context.dbstrEIPDb);
                conn.Open();
                trans = conn.BeginTransaction();
                // Throws FileSetNotExistException when the current employee has no row, which
                // rolls back the transaction.
                Delete(conn,trans);
                // Runs in the same transaction, so the count already excludes the rows just
                // deleted.
                if (!ExistFileSet(conn, trans, _guid))
                {
                    // Attachments are looked up by context and this set, and each one is deleted
                    // through the shared connection and transaction.
                    ArrayList fileAtts = FileAttachment.GetFileAttachments(_context,this);
                    //删除所有相关的附件
                    if(fileAtts != null)
                    {
                        foreach (FileAttachment att in fileAtts)
                            att.Delete(conn, trans);
                    }
                }
                trans.Commit();
            }
            catch (Exception e)
            {
                if (trans != null) trans.Rollback();
                throw e;
            }
            finally
            {
                if (conn != null) conn.Close();
            }
        }

        /// <summary>
        /// Tells Transmit whether a target user already holds this set. It returns true when the
        /// count of rows for this guid and userid is above zero.
        /// </summary>
        private bool ExistTransmitFile(SqlConnection con,SqlTransaction trans,string userid)
        {
            bool exist = false;
            SqlCommand sqlCommand = new SqlCommand(EXISTFILESET, con, trans);

            SqlParameter parFilesetID = new SqlParameter("@id",
                    System.Data.SqlDbType.UniqueIdentifier,
                    32);
            parFilesetID.Value = _guid;

            SqlParameter parUserID = new SqlParameter("@userid",
                    System.Data.SqlDbType.NVarChar, 50);
            parUserID.Value = userid;

            sqlCommand.Parameters.Add(parFilesetID);
            sqlCommand.Parameters.Add(parUserID);

            SqlDataReader sqlDataReader
                    = sqlCommand.ExecuteReader();
            if (sqlDataReader.Read())
            {
                if ((int)sqlDataReader[0] > 0)
                {
                    exist = true;
                }
            }
            sqlDataReader.Close();
            return exist;
        }

        /// <summary>
        /// Returns true when the given user has at least one row of the set. Save and the internal
        /// Delete run it before they change anything.
        /// </summary>
        private static bool ExistFileSet(SqlConnection con, SqlTransaction trans,
			System.Guid filesetid, string userid)
		{
			bool exist = false;
			
            SqlCommand sqlCommand = new SqlCommand(EXISTFILESET, con, trans);

			SqlParameter parFilesetID = new SqlParameter("@id",
                    System.Data.SqlDbType.UniqueIdentifier,
					32);
			parFilesetID.Value = filesetid;
			
			SqlParameter parUserID = new SqlParameter("@userid", 
                    System.Data.SqlDbType.NVarChar, 100 );
			parUserID.Value = userid;

			sqlCommand.Parameters.Add(parFilesetID);
			sqlCommand.Parameters.Add(parUserID);

            SqlDataReader sqlDataReader
                    = sqlCommand.ExecuteReader() ;
            if (sqlDataReader.Read())
            {
                if ((int)sqlDataReader[0] > 0)
                {
                    exist = true;
                }
			}
            sqlDataReader.Close();	
			return exist;

		}

		/// <summary>
		/// Returns true when any receiver still has a row of the set.
		/// </summary>
		private static bool ExistFileSet(SqlConnection con, SqlTransaction trans,
			System.Guid filesetid)
		{
			bool exist = false;

            SqlCommand sqlCommand = new SqlCommand(EXISTFILESET1, con, trans);

			SqlParameter parFilesetID = new SqlParameter("@id",
                    System.Data.SqlDbType.UniqueIdentifier,
					32);
			parFilesetID.Value = filesetid;
			
			sqlCommand.Parameters.Add(parFilesetID);

            SqlDataReader sqlDataReader
                    = sqlCommand.ExecuteReader() ;
            if (sqlDataReader.Read())
            {
                if ((int)sqlDataReader[0] > 0)
                {
                    exist = true;
                }
			}
            sqlDataReader.Close();	
			return exist;
		}

		/// <summary>
		/// Forwards the set to each user in sUsers in one transaction. A user who already holds it
		/// gets an update with the new flag cleared. Any other user gets a new row in the unhandled
		/// folder with its own FileTransID. The result is true only when at least one user already
		/// held the set.
		/// </summary>
		public bool Transmit(ArrayList sUsers)
		{
            SqlConnection conn = null;
            SqlTransaction trans = null;
            ArrayList currReceivers = null;
			bool rslt = false;
			try
			{
                conn = new SqlConnection(_context.dbstrEIPDb);
				conn.Open();
				trans = conn.BeginTransaction();
				
				// Saves the receiver list so it can be restored, because the loop narrows
				// _receivers to one user at a time for InternalUpdate and InternalInsert.
				currReceivers = (ArrayList)_receivers.Clone();

                foreach (string sUser in sUsers)
                {
				
				    _receivers.Clear();
					
					if(ExistTransmitFile(conn,trans,sUser))
					{
						AddReceiver(sUser);
						// The cleared flag stays on the instance, so rows inserted later in this
						// loop are also stored with bNew false.
						_bNew = false;
						// The update also matches cSenderID against Sender. If no row matches,
						// nothing changes and no error is raised.
						InternalUpdate(conn,trans);
						rslt = true;
					}
					else
					{
						AddReceiver(sUser);
						// The folder reset also stays on the instance. A later user in the list
						// who already holds the set is then updated with the unhandled folder.
						_folder = FileFolder.UNHANDLEFORLDERID;
						// Each insert asks for max+1 inside the transaction and sees the earlier
						// inserts. If the set's max is 1 and users B and C are new, B gets 2 and C
						// gets 3.
						InternalInsert(conn,trans);
					}
                }
				// Puts back the list saved before the loop, so the instance's receivers look as
				// they did before Transmit.
				_receivers = currReceivers;
				
				trans.Commit();
			}
			catch(Exception e )
			{
				if (trans != null) trans.Rollback();
				throw e;
			}
			finally
			{
				conn.Close();
			}
			
			return rslt;
		}

		public static ArrayList GetAttachments()
		{
            return null;
		}

        //Get the expired file
        public static ArrayList GetFileSetBefore(IAspxContext context,int day)
        {
            // Returns the current employee's rows that are older than day days, each as a loaded
            // instance.
            ArrayList fileSet = new ArrayList();
            // day is an int, so Format writes only digits. With day = 7 the condition reads
            // DateAdd(day,7,FileSetDate) < GetDate().
            string strSql = string.Format(GETFILESETBEFORE,day);
            SqlConnection sqlConnection = new SqlConnection(context.dbstrEIPDb);
            SqlCommand sqlCommand = new SqlCommand(strSql, sqlConnection);
            SqlParameter parUserID = new SqlParameter("@userid", System.Data.SqlDbType.NVarChar, 50);
            parUserID.Value = context.EmployeeID;
            sqlCommand.Parameters.Add(parUserID);
            SqlDataReader sqlDataReader = null;
            try
            {
                sqlConnection.Open();
                sqlDataReader
                        = sqlCommand.ExecuteReader();
                FileSet file = null;
                while (sqlDataReader.Read())
                {
                    // Each row becomes an instance from the private constructor. Its fields are
                    // set directly from the columns, including the guid.
                    file = new FileSet(context);
                    file._guid =
                                (System.Guid)sqlDataReader["FileSetID"];
                    file._title =
                            (string)sqlDataReader[TITLE];
                    file._description =
                            (string)sqlDataReader[DESCRIPTION];
                    file._datetime =
                            (System.DateTime)sqlDataReader[SENDDATE];
                    file._sender =
                            (string)sqlDataReader[SENDERID];

                    file._bNew =
                           (bool)sqlDataReader["bNew"];
                    file._folder =
                            (int)sqlDataReader["FolderID"];
                    file._bResponse =
                            (bool)sqlDataReader["bResponsed"];
                    file._filetransid =
                            (int)sqlDataReader["FileTransID"];
                    file._presender =
                        (string)sqlDataReader["cPreSender"];
                    fileSet.Add(file);
                }
            }
            catch (Exception exp)
            {
                throw exp;
            }
            finally
            {
                if (sqlDataReader != null) sqlDataReader.Close();
            }
            sqlConnection.Close();
            return fileSet;
        }

        private static int InternalGetCountInFolder(SqlCommand sqlCommand, int FolderID)
        {
            SqlDataReader sqlDataReader = null;
            try
            {
                SqlParameter parFolderID = new SqlParameter("@id",
                            System.Data.SqlDbType.Int,
                            4);
                parFolderID.Value = FolderID;

                sqlCommand.Parameters.Add(parFolderID);

                sqlDataReader
                        = sqlCommand.ExecuteReader();
                sqlDataReader.Read();
                int count = (int)sqlDataReader[0];
                return count;
            }
            catch (Exception exp)
            {
                throw exp;
            }
            finally
            {
                if (sqlDataReader != null) sqlDataReader.Close();
            }
        }

        /// <summary>
        /// Counts one receiver's rows in a folder by appending a receiver filter to the base count
        /// text. It runs outside any transaction.
        /// </summary>
        private static int GetCountInFolder(SqlConnection con, int FolderID, string ReceiverID)
        {
            SqlCommand sqlCommand = new SqlCommand(EXISTFILESINFOLDER + " and cReceiverID = @receiverid", con);
            SqlParameter parReceiverID = new SqlParameter("@receiverid",
                        System.Data.SqlDbType.NVarChar, 100);
            parReceiverID.Value = ReceiverID;
            sqlCommand.Parameters.Add(parReceiverID);
            return InternalGetCountInFolder(sqlCommand, FolderID);
        }

        /// <summary>
        /// Counts every receiver's rows in a folder inside the caller's transaction.
        /// </summary>
        private static int GetCountInFolder(SqlConnection con, SqlTransaction trans, int FolderID)
        {
            SqlCommand sqlCommand = new SqlCommand(EXISTFILESINFOLDER, con, trans);
            return InternalGetCountInFolder(sqlCommand, FolderID);
        }

        /// <summary>
        /// Returns true when any receiver has at least one row in the folder. The count is made
        /// inside the given transaction.
        /// </summary>
        public static bool ExistsFileInFolder(SqlConnection con, SqlTransaction trans, int FolderID)
        {
            if (GetCountInFolder(con, trans, FolderID) > 0)
            {
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Builds an ORDER BY clause from FileSetOrder values and skips values it does not know.
        /// For [Sender, Title] and DESC the result is "ORDER BY cSenderID,FileSetTitle desc". The
        /// direction applies only to the last column, and earlier columns use SQL's default
        /// ascending order.
        /// </summary>
        private static string GeneraterOrder(ArrayList Orders,OrderAsc asc)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("ORDER BY ");
            foreach (FileSetOrder order in Orders)
            {
                switch(order)
                {
                    case FileSetOrder.SendDate:
                        sb.Append(SENDDATE);
                        sb.Append(",");
                        break;
                    case FileSetOrder.Sender:
                        sb.Append(SENDERID);
                        sb.Append(",");
                        break;
                    case FileSetOrder.Receiver:
                        sb.Append(RECEIVERID);
                        sb.Append(",");
                        break;
                    case FileSetOrder.Title:
                        sb.Append(TITLE);
                        sb.Append(",");
                        break;
                    case FileSetOrder.Description:
                        sb.Append(DESCRIPTION);
                        sb.Append(",");
                        break;
                }
            }
            // The length is unchanged when no known column was added. FileSetDate is then the sort
            // column. Otherwise the trailing comma is removed.
            if (sb.Length == "ORDER BY ".Length)
            {
                sb.Append(SENDDATE);
            }
            else
                sb.Remove(sb.Length - 1, 1);
            if(asc == OrderAsc.ASC)
                sb.Append(" asc");
            else
                sb.Append(" desc");
            return sb.ToString();
        }

        /// <summary>
        /// Builds the filter text as " and ..." fragments for a where clause that already exists. A
        /// filter is added only when its value is non-empty. The conditions must stay identical to
        /// those in AddWhereParameters, or the SQL will reference a parameter that was never added.
        /// </summary>
        private static string GetWhereClause(string title, string desc, 
            string startDate, string endDate, 
            string sSender,
            int FolderID)
        {
            StringBuilder sb = new StringBuilder();
            if ( title != null && title.Length > 0 )
            {
                // The text is wrapped in % by AddWhereParameters, so this is a contains-search.
                // Any % or _ the user types also acts as a wildcard.
                sb.Append(" and FileSetTitle like @title" );
            }

            if ( desc != null && desc.Length > 0 )
            {
                sb.Append(" and FileSetDescription like @desc");
            }

            if (!string.IsNullOrEmpty(startDate))
            {
                sb.Append(" and FileSetDate > @startdate" );
            }

            if (!string.IsNullOrEmpty(endDate))
            {
                // Subtracting a day from the row date makes the end date inclusive. With endDate
                // at midnight of a day, a row stamped mid-morning that day becomes the previous
                // morning and is kept. A row from the next day is dropped.
                sb.Append(" and DATEADD(Day,-1,FileSetDate) < @enddate" );
            }

            if ( sSender != null && sSender.Length > 0 )
            {
                sb.Append(" and cSenderID = @searchsender");
            }


            // -1 means "any folder". Any other value is written into the SQL as the decimal text
            // of the int.
            if (FolderID != -1)
            {
                sb.Append(" and FolderID = ");
                sb.Append(FolderID.ToString());
            }

            return sb.ToString();
        }

        private static void AddWhereParameters(SqlCommand sqlCommand, string title, string desc,
            string startDate, string endDate,
            string sSender)
        {
            if (title != null && title.Length > 0)
                sqlCommand.Parameters.AddWithValue("@title", "%" + title + "%");

            if (desc != null && desc.Length > 0)
                sqlCommand.Parameters.AddWithValue("@desc", "%" + desc + "%");

            if (!string.IsNullOrEmpty(startDate))
                sqlCommand.Parameters.AddWithValue("@startdate", startDate);

            if (!string.IsNullOrEmpty(endDate))
                sqlCommand.Parameters.AddWithValue("@enddate", endDate);

            if (sSender != null && sSender.Length > 0)
                sqlCommand.Parameters.AddWithValue("@searchsender", sSender);
        }

        /// <summary>
        /// Counts the current employee's rows that match the filters, including any folder filter
        /// in whereClause. SearchAllFileSet reports this count as the total.
        /// </summary>
        private static int GetFileSetCount(IAspxContext context, SqlConnection con,string whereClause,
            string title, string desc, string startDate, string endDate, string sSender)
        {
            string strSql = SEARCHFILESETSQLCOUNT + whereClause;

            SqlCommand sqlCommand = new SqlCommand(strSql, con);
            SqlDataReader sqlDataReader = null;

            try
            {
                SqlParameter parUserID = new SqlParameter("@userid",
                        System.Data.SqlDbType.NVarChar, 50);
                parUserID.Value = context.EmployeeID;
                sqlCommand.Parameters.Add(parUserID);
                AddWhereParameters(sqlCommand, title, desc, startDate, endDate, sSender);

                sqlDataReader
                        = sqlCommand.ExecuteReader();
                sqlDataReader.Read();
                int count = (int)sqlDataReader[0];
                return count; 
            }
            catch (Exception exp)
            {
                throw exp;
            }
            finally
            {
                if (sqlDataReader != null) sqlDataReader.Close();
            }
        }

		/// <summary>
		/// Returns one page of the current employee's rows that match the filters, and sets
		/// recTotal to the count over all pages. pageNum starts at 0. With pageSize 20 and pageNum
		/// 2, TOP 60 rows are read, the first 40 are skipped, and rows 41 to 60 are returned.
		/// </summary>
		public static ArrayList SearchAllFileSet(IAspxContext context,
            int FolderID,
            int pageSize,int pageNum,ref int recTotal,
            string title, string desc, 
			string startDate,string endDate,string sSender, 
			ArrayList Orders,OrderAsc asc )
		{
			ArrayList fileSet = new ArrayList();
			SqlConnection sqlConnection = null; 
			SqlDataReader sqlDataReader = null;

            string whereClause = GetWhereClause(title, desc, startDate, endDate, sSender,FolderID);
			
			try
			{
				sqlConnection = new SqlConnection(context.dbstrEIPDb);
				sqlConnection.Open();

                string orCls = GeneraterOrder(Orders, asc);
				
                int count = GetFileSetCount(context, sqlConnection, whereClause, title, desc, startDate, endDate, sSender);
				recTotal = count;

				string strSql = SEARCHFILESETSQLWITHPAGING + whereClause + " " + orCls;
                // Format runs after the where and order text are appended, so the row limit fills
                // the {0} in the Top clause.
                string paging = string.Format(strSql, (pageSize * (pageNum + 1)));
                SqlCommand sqlCommand = new SqlCommand(paging,sqlConnection) ;
                // The receiver is bound as @receiverid here because the paged text names it that
                // way, while the count query uses @userid.
                SqlParameter parUserID = new SqlParameter("@receiverid",
                        System.Data.SqlDbType.NVarChar, 50);
                parUserID.Value = context.EmployeeID;
                sqlCommand.Parameters.Add(parUserID);
                AddWhereParameters(sqlCommand, title, desc, startDate, endDate, sSender);
				sqlDataReader 
						= sqlCommand.ExecuteReader() ;

				FileSet file = null;
                int n = 0;
				while ( sqlDataReader.Read() )
				{
                    // Rows before the requested page are read and skipped on the client, so each
                    // later page reads more rows.
                    if (n < pageSize * pageNum)
                    {
                        n++;
                        continue;
                    }
					file = new FileSet( context );
					file._guid = 
								(System.Guid)sqlDataReader["FileSetID"];
					file._title =
							(string)sqlDataReader[TITLE];
					file._description =
							(string)sqlDataReader[DESCRIPTION];
					file._datetime =
							(System.DateTime)sqlDataReader[SENDDATE];
					file._sender =
							(string)sqlDataReader[SENDERID];
                    
                    file._bNew =
                           (bool)sqlDataReader["bNew"];
                    file._folder =
                            (int)sqlDataReader["FolderID"];
                    file._bResponse =
                            (bool)sqlDataReader["bResponsed"];
                    file._filetransid =
                            (int)sqlDataReader["FileTransID"];
                    file._presender =
                        (string)sqlDataReader["cPreSender"];
					fileSet.Add(file);
				}
                sqlDataReader.Close();
			}
			catch(Exception exp)
			{
				throw exp;
			}
			finally
			{
				if(sqlConnection != null)
					sqlConnection.Close();
			}
			return fileSet;		
		}

        /// <summary>
        /// Returns one page of the current employee's rows in a folder, in the requested order.
        /// recTotal is set to that employee's total count in the folder. The paging works as in
        /// SearchAllFileSet.
        /// </summary>
        public static ArrayList GetAllFileSetInFolder(IAspxContext context
            ,int FolderID,
            int pageSize, int pageNum, ref int recTotal,
			ArrayList Orders,OrderAsc asc )
		{
            ArrayList fileSet = new ArrayList();
			SqlConnection sqlConnection = null; 
			SqlDataReader sqlDataReader = null;

			
			try
			{
				sqlConnection = new SqlConnection(context.dbstrEIPDb);
				sqlConnection.Open();


                string orCls = GeneraterOrder(Orders, asc);

                int count = GetCountInFolder(sqlConnection, FolderID, context.EmployeeID);
                recTotal = count;

                // Appends the ORDER BY clause before Format, so the row limit lands in the Top
                // placeholder.
                string strSql = string.Format(GETFILESETSQLWITHPAGING + " " + orCls, (pageSize * (pageNum + 1)));
                SqlCommand sqlCommand = new SqlCommand(strSql, sqlConnection);

                SqlParameter parFolderID = new SqlParameter("@id",
                        System.Data.SqlDbType.Int,
						4);
                parFolderID.Value = FolderID;
                sqlCommand.Parameters.Add(parFolderID);

                SqlParameter parReceiverID = new SqlParameter("@receiverid",
                        System.Data.SqlDbType.NVarChar, 100);
                parReceiverID.Value = context.EmployeeID;
                sqlCommand.Parameters.Add(parReceiverID);

				sqlDataReader 
						= sqlCommand.ExecuteReader() ;
                FileSet file = null;
                int n = 0;
				while ( sqlDataReader.Read() )
				{
                    if (n < pageSize * pageNum)
                    {
                        n++;
                        continue;
                    }
					file = new FileSet( context );
					file._guid = 
								(System.Guid)sqlDataReader["FileSetID"];
					file._title =
							(string)sqlDataReader[TITLE];
					file._description =
							(string)sqlDataReader[DESCRIPTION];
					file._datetime =
							(System.DateTime)sqlDataReader[SENDDATE];
					file._sender =
							(string)sqlDataReader[SENDERID];
                    
                    file._bNew =
                           (bool)sqlDataReader["bNew"];
                    file._folder =
                            (int)sqlDataReader["FolderID"];
                    file._bResponse =
                            (bool)sqlDataReader["bResponsed"];
                    file._filetransid =
                            (int)sqlDataReader["FileTransID"];
                    file._presender =
                        (string)sqlDataReader["cPreSender"];
					fileSet.Add(file);
				}
                sqlDataReader.Close();
			}
			catch(Exception exp)
			{
				throw exp;
			}
			finally
			{
				if(sqlConnection != null)
					sqlConnection.Close();
			}
            return fileSet;
		}

        /// <summary>
        /// Moves the listed sets to toFolderID with one UPDATE, touching only the current
        /// employee's rows. An empty array leaves the parentheses empty, so the statement fails and
        /// the exception is rethrown after rollback.
        /// </summary>
        public static void MoveFilesToFolder(string[] FileIDs, int toFolderID, IAspxContext context)
        {
            SqlConnection conn = null;
            SqlTransaction trans = null;
            try
            {
                conn = new SqlConnection(context.dbstrEIPDb);
                conn.Open();
                // The OR text holds only placeholders. The ids are bound below as
                // @fileid1..@fileidN, so the numbering here and in the loop must agree.
                string sql = string.Format(UPDATEFOLDERSFORFILESSQL, GetORFilesSQL(FileIDs));
                trans = conn.BeginTransaction();
                SqlCommand sqlCommand = new SqlCommand(sql, conn, trans);

                SqlParameter parToFolderID = new SqlParameter("@newfolder",
                        System.Data.SqlDbType.Int,
                        4);
                parToFolderID.Value = toFolderID;

                SqlParameter parUserID = new SqlParameter("@userid",
                    System.Data.SqlDbType.NVarChar, 50);
                parUserID.Value = context.EmployeeID;

                sqlCommand.Parameters.Add(parToFolderID);
                sqlCommand.Parameters.Add(parUserID);

                for (int i = 0; i < FileIDs.Length; i++)
                {
                    // i + 1 matches the 1-based numbering that GetORFilesSQL produces.
                    SqlParameter parFileID = new SqlParameter("@fileid" + (i + 1),
                        System.Data.SqlDbType.NVarChar, 50);
                    parFileID.Value = FileIDs[i];
                    sqlCommand.Parameters.Add(parFileID);
                }


                sqlCommand.ExecuteNonQuery();

                trans.Commit();
            }
            catch (Exception e)
            {
                if (trans != null) trans.Rollback();
                throw e;
            }
            finally
            {
                conn.Close();
            }
        }

        private static string GetORFilesSQL( string[] FileIDs)
        {
            StringBuilder sb = new StringBuilder();
            int i = 0;
            foreach (string str in FileIDs)
            {
                i++;
                sb.Append(" FileSetID=@fileid");
                sb.Append(i);
                sb.Append(" ");
                if (i < FileIDs.Length)
                    sb.Append("OR");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Runs the internal overload in its own transaction for the current employee.
        /// </summary>
        public static void MoveAllFolderFilesToFolder(int FolderID,int toFolderID,IAspxContext context)
        {
            SqlConnection conn = null;
            SqlTransaction trans = null;
            try
            {
                conn = new SqlConnection(context.dbstrEIPDb);
                conn.Open();
                trans = conn.BeginTransaction();
                MoveAllFolderFilesToFolder(conn, trans, FolderID, toFolderID, context.EmployeeID);
                trans.Commit();
            }
            catch (Exception e)
            {
                if (trans != null) trans.Rollback();
                throw e;
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Uses the caller's connection and transaction, so the move can commit or roll back
        /// together with the caller's other steps. Only the given user's rows move.
        /// </summary>
        internal static void MoveAllFolderFilesToFolder(SqlConnection con, SqlTransaction trans, int FolderID, int toFolderID, string userid)
        {
            SqlCommand sqlCommand = new SqlCommand(UPDATEFOLDERSSQL, con, trans);

            SqlParameter parToFolderID = new SqlParameter("@newfolder",
                    System.Data.SqlDbType.Int,
					4);
            parToFolderID.Value = toFolderID;

            SqlParameter parFolderID = new SqlParameter("@oldfolder",
                    System.Data.SqlDbType.Int,
                    4);
            parFolderID.Value = FolderID;

            SqlParameter parUserID = new SqlParameter("@userid",
                System.Data.SqlDbType.NVarChar, 50);
            parUserID.Value = userid;

            sqlCommand.Parameters.Add(parToFolderID);
            sqlCommand.Parameters.Add(parFolderID);
            sqlCommand.Parameters.Add(parUserID);


            sqlCommand.ExecuteNonQuery();

        }

        /// <summary>
        /// Returns every receiver's rows in the folder without paging or ordering, unlike the paged
        /// public overload.
        /// </summary>
        internal static ArrayList GetAllFileSetInFolder(IAspxContext context
			,int FolderID)
		{
            ArrayList fileSet = new ArrayList();
			SqlConnection sqlConnection = null; 
			SqlDataReader sqlDataReader = null;

			
			try
			{
				sqlConnection = new SqlConnection(context.dbstrEIPDb);
				sqlConnection.Open();

                SqlCommand sqlCommand = new SqlCommand(GETFILESETSQL, sqlConnection);

                SqlParameter parFolderID = new SqlParameter("@id",
                        System.Data.SqlDbType.Int,
						4);
                parFolderID.Value = FolderID;
                sqlCommand.Parameters.Add(parFolderID);


				sqlDataReader 
						= sqlCommand.ExecuteReader() ;
                FileSet file = null;
				while ( sqlDataReader.Read() )
				{
					file = new FileSet( context );
					file._guid = 
								(System.Guid)sqlDataReader["FileSetID"];
					file._title =
							(string)sqlDataReader[TITLE];
					file._description =
							(string)sqlDataReader[DESCRIPTION];
					file._datetime =
							(System.DateTime)sqlDataReader[SENDDATE];
					file._sender =
							(string)sqlDataReader[SENDERID];
                    
                    file._bNew =
                           (bool)sqlDataReader["bNew"];
                    file._folder =
                            (int)sqlDataReader["FolderID"];
                    file._bResponse =
                            (bool)sqlDataReader["bResponsed"];
                    file._filetransid =
                            (int)sqlDataReader["FileTransID"];
                    file._presender =
                        (string)sqlDataReader["cPreSender"];

					fileSet.Add(file);
				}
                sqlDataReader.Close();
			}
			catch(Exception exp)
			{
				throw exp;
			}
			finally
			{
				if(sqlConnection != null)
					sqlConnection.Close();
			}
            return fileSet;
		}

        /// <summary>
        /// Deletes all of the current employee's rows for this set, which can span several
        /// FileTransIDs. It throws FileSetNotExistException when that employee has none.
        /// </summary>
        internal void Delete(SqlConnection con,SqlTransaction trans)
        {
            if (ExistFileSet(con, trans, _guid, _context.EmployeeID))
            {
                SqlCommand sqlCommand = new SqlCommand(DELETESQL, con, trans);

                SqlParameter parFilesetID = new SqlParameter("@id",
                        System.Data.SqlDbType.UniqueIdentifier,
                        16);
                parFilesetID.Value = _guid;

                
                SqlParameter parUserID = new SqlParameter("@userid", System.Data.SqlDbType.NVarChar, 100 );
                parUserID.Value = _context.EmployeeID;

                sqlCommand.Parameters.Add(parFilesetID);
                sqlCommand.Parameters.Add(parUserID);

                sqlCommand.ExecuteNonQuery();	
            }
            else
            {
                throw new FileSetNotExistException();
            }
        }

		private void Insert(SqlConnection con,SqlTransaction trans)
		{
            // A match means some receiver already has this guid. FindGetFileSet also loads that
            // row's values into the fields before the exception is thrown.
            if(FindGetFileSet(con,trans))//收到过
                throw new FileSetExistException();
            InternalInsert(con, trans);

			// Attachment saves use the same transaction as the row inserts.
			foreach( FileAttachment file in _attachments)
                file.Save(con,trans);

		}

		/// <summary>
		/// Returns the next transfer round number for this set. No rows gives 0 + 1 = 1, and rows
		/// with 1 and 2 give 3. The MAXID alias is read as "MaxID", which the reader resolves with
		/// a case-insensitive match.
		/// </summary>
		private int GetNewFileTransID(SqlConnection con , SqlTransaction trans)
		{
            SqlCommand sqlCommand = new SqlCommand( GETMAXFILETRANSID,con,trans);
			
			SqlParameter parFileSetID = new SqlParameter("@id",
                    System.Data.SqlDbType.UniqueIdentifier,
                    16);
			parFileSetID.Value = _guid;
			sqlCommand.Parameters.Add(parFileSetID);

            SqlDataReader sqlDataReader
				= sqlCommand.ExecuteReader();

            sqlDataReader.Read();
			int maxID = (int)sqlDataReader["MaxID"];
            sqlDataReader.Close();
			return maxID + 1;
		}

		/// <summary>
		/// Writes one row per entry in _receivers. All rows share the guid, fields and one new
		/// FileTransID. With receivers [A, B] and a set max of 2, both rows get 3. An empty list
		/// inserts nothing.
		/// </summary>
		private void InternalInsert(SqlConnection con,SqlTransaction trans)
		{
			int newID = GetNewFileTransID(con,trans);

            SqlCommand sqlCommand = new SqlCommand(INSERTSQL, con, trans);

			SqlParameter parGUID = new SqlParameter("@id", 
                                System.Data.SqlDbType.UniqueIdentifier,
                                16);
			parGUID.Value = _guid;
			sqlCommand.Parameters.Add( parGUID );

			SqlParameter parTitle = new SqlParameter("@title", 
                                System.Data.SqlDbType.NVarChar, 50);
			parTitle.Value = _title;
			sqlCommand.Parameters.Add( parTitle );

			SqlParameter parDesc = new SqlParameter("@description", 
									System.Data.SqlDbType.NVarChar, 255);
			parDesc.Value = _description;
			sqlCommand.Parameters.Add( parDesc );

			SqlParameter parSender = new SqlParameter("@sender", 
                                System.Data.SqlDbType.NVarChar, 50);
			parSender.Value = _sender;
			sqlCommand.Parameters.Add( parSender );

            SqlParameter parPreSender = new SqlParameter("@presender",
                                System.Data.SqlDbType.NVarChar, 50);
            parPreSender.Value = _presender;
            sqlCommand.Parameters.Add(parPreSender);

			SqlParameter parNew = new SqlParameter("@bNew", System.Data.SqlDbType.Bit);
			parNew.Value = _bNew;
            sqlCommand.Parameters.Add(parNew);

            SqlParameter parFolder = new SqlParameter("@folder", System.Data.SqlDbType.Int);
            parFolder.Value = _folder;
            sqlCommand.Parameters.Add(parFolder);

            SqlParameter parResponse = new SqlParameter("@bResponse", System.Data.SqlDbType.Bit);
            parResponse.Value = _bResponse;
            sqlCommand.Parameters.Add(parResponse);

            SqlParameter parTransID = new SqlParameter("@fileTransID", System.Data.SqlDbType.Int);
            parTransID.Value = newID;
            sqlCommand.Parameters.Add(parTransID);

			// The command is reused. Only @receiver is added for each execution and then removed,
			// so the next receiver does not find a duplicate parameter name.
			foreach ( string receiver in _receivers )
			{
				SqlParameter parReceiver = new SqlParameter("@receiver", 
									System.Data.SqlDbType.NVarChar, 50);
				parReceiver.Value = receiver;

				sqlCommand.Parameters.Add(parReceiver);
				sqlCommand.ExecuteNonQuery();
				sqlCommand.Parameters.Remove(parReceiver);

			}

		}		

		/// <summary>
		/// Checks that the current employee holds the set before updating, and throws
		/// FileSetNotExistException otherwise.
		/// </summary>
		private void Save(SqlConnection con,SqlTransaction trans)
		{		
			if(!ExistFileSet(con, trans, _guid, _context.EmployeeID))
				throw new FileSetNotExistException();

            InternalUpdate(con,trans);

		}

        /// <summary>
        /// Writes the flags and folder to the row that matches the guid, the first receiver and
        /// Sender. An empty _receivers list makes the indexer throw. No error is raised when zero
        /// rows match.
        /// </summary>
        private void InternalUpdate(SqlConnection con, SqlTransaction trans)
        {
            SqlCommand sqlCommand = new SqlCommand(UPDATESQL, con, trans);

            SqlParameter parNew = new SqlParameter("@bNew", System.Data.SqlDbType.Bit);
            parNew.Value = _bNew;
            sqlCommand.Parameters.Add(parNew);

            SqlParameter parFolder = new SqlParameter("@folder", System.Data.SqlDbType.Int);
            parFolder.Value = _folder;
            sqlCommand.Parameters.Add(parFolder);

            SqlParameter parResponse = new SqlParameter("@bResponse", System.Data.SqlDbType.Bit);
            parResponse.Value = _bResponse;
            sqlCommand.Parameters.Add(parResponse);

            SqlParameter parGUID = new SqlParameter("@id",
                                System.Data.SqlDbType.UniqueIdentifier,
                                16);
            parGUID.Value = _guid;
            sqlCommand.Parameters.Add(parGUID);

            SqlParameter parReceiver = new SqlParameter("@userid",
                                System.Data.SqlDbType.NVarChar, 50);
            //Modify the first receiver!!!!!
            parReceiver.Value = _receivers[0];
            sqlCommand.Parameters.Add(parReceiver);

            SqlParameter parSender = new SqlParameter("@sender",
                                System.Data.SqlDbType.NVarChar, 50);
            parSender.Value = _sender;
            sqlCommand.Parameters.Add(parSender);

            sqlCommand.ExecuteNonQuery();

        }		

		/// <summary>
		/// Runs the receiver-limited lookup without a transaction. GetFileSetByRecv uses this
		/// overload.
		/// </summary>
		private bool FindGetFileSetByRecv(SqlConnection con)
		{
            SqlCommand sqlCommand = new SqlCommand(FINDSQLBYRECV, con);
			
			return InternalFindGetFileSetByRecv(sqlCommand);
		}

        private bool FindGetFileSetByRecv(SqlConnection con,SqlTransaction trans)
		{
            SqlCommand sqlCommand = new SqlCommand(FINDSQLBYRECV, con, trans);
			
			return InternalFindGetFileSetByRecv(sqlCommand);
		}

		/// <summary>
		/// Runs the lookup for any receiver without a transaction. GetFileSet uses this overload.
		/// </summary>
		private bool FindGetFileSet(SqlConnection con)
		{
            SqlCommand sqlCommand = new SqlCommand( FINDSQL, con);
			
			return InternalFindGetFileSet(sqlCommand);
		}

        /// <summary>
        /// The transaction overload lets the private Insert check for an existing row inside its
        /// own transaction.
        /// </summary>
        private bool FindGetFileSet(SqlConnection con, SqlTransaction trans)
		{
            SqlCommand sqlCommand = new SqlCommand(FINDSQL, con, trans);
			
			return InternalFindGetFileSet(sqlCommand);
		}

        /// <summary>
        /// Binds the guid and the current employee, and loads that employee's row into the fields.
        /// It returns false and leaves the fields unchanged when no row matches.
        /// </summary>
        private bool InternalFindGetFileSetByRecv(SqlCommand sqlCommand)
		{
			SqlDataReader sqlDataReader = null;

			try
			{
				SqlParameter parGUID = new SqlParameter("@id",
                                            System.Data.SqlDbType.UniqueIdentifier,
                                            16);
				parGUID.Value = _guid;
				
				SqlParameter parRecv = new SqlParameter("@recv",
											System.Data.SqlDbType.NVarChar, 50);
				parRecv.Value = _context.EmployeeID;
				
				sqlCommand.Parameters.Add(parGUID);
				sqlCommand.Parameters.Add(parRecv);

				sqlDataReader 
						= sqlCommand.ExecuteReader() ;

				if ( sqlDataReader.Read() )
				{
					_title = (string)sqlDataReader[TITLE];
					_description =(string)sqlDataReader[DESCRIPTION];
					_datetime = (System.DateTime)sqlDataReader[SENDDATE];
					_sender = (string)sqlDataReader[SENDERID];

                    _bNew = (bool)sqlDataReader["bNew"];
                    _bResponse = (bool)sqlDataReader["bResponsed"];
                    _folder = (int)sqlDataReader["FolderID"];
                    _presender = (string)sqlDataReader["cPreSender"];
                    _filetransid = (int)sqlDataReader["FileTransID"];
					return true;
				}
				return false;
			}
			catch( Exception exp  )
			{
				throw exp;
			}
			finally
			{
				if (sqlDataReader != null) sqlDataReader.Close();			
			}
		}

		/// <summary>
		/// Binds only the guid and loads the first row the server returns. Without an ORDER BY,
		/// which receiver's row that is goes unspecified when several exist.
		/// </summary>
		private bool InternalFindGetFileSet(SqlCommand sqlCommand)
		{
			SqlDataReader sqlDataReader = null;

			try
			{
				SqlParameter parGUID = new SqlParameter("@id",
                                            System.Data.SqlDbType.UniqueIdentifier,
                                            16);
				parGUID.Value = _guid;
				
				sqlCommand.Parameters.Add(parGUID);

				sqlDataReader 
						= sqlCommand.ExecuteReader() ;

				if ( sqlDataReader.Read() )
				{
					_title = (string)sqlDataReader[TITLE];
					_description =(string)sqlDataReader[DESCRIPTION];
					_datetime = (System.DateTime)sqlDataReader[SENDDATE];
					_sender = (string)sqlDataReader[SENDERID];

                    _bNew = (bool)sqlDataReader["bNew"];
                    _bResponse = (bool)sqlDataReader["bResponsed"];
                    _folder = (int)sqlDataReader["FolderID"];
                    _presender = (string)sqlDataReader["cPreSender"];
                    _filetransid = (int)sqlDataReader["FileTransID"];
					return true;
				}
				return false;
			}
			catch( Exception exp  )
			{
				throw exp;
			}
			finally
			{
				if (sqlDataReader != null) sqlDataReader.Close();			
			}
		}

        /// <summary>
        /// Loads a set by its id text, which new Guid must be able to parse. The lookup's result is
        /// ignored, so a missing set yields an instance with only the guid and default values. The
        /// current employee is added as receiver so Save and InternalUpdate target that employee's
        /// row.
        /// </summary>
        public static IFileSet GetFileSet(IAspxContext context,string fileid)
        {
            FileSet fileset = new FileSet( context );
            fileset._guid = new Guid(fileid);
            SqlConnection conn = null;
            try
            {
                conn = new SqlConnection(context.dbstrEIPDb);
                conn.Open();
                fileset.FindGetFileSet(conn);
                fileset.AddReceiver(context.EmployeeID);
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                conn.Close();
            }
            return fileset;
        }

        /// <summary>
        /// Same as GetFileSet except that the values come from the current employee's own row of
        /// the set.
        /// </summary>
        public static IFileSet GetFileSetByRecv(IAspxContext context, string fileid)
        {
            FileSet fileset = new FileSet(context);
            fileset._guid = new Guid(fileid);
            SqlConnection conn = null;
            try
            {
                conn = new SqlConnection(context.dbstrEIPDb);
                conn.Open();
                fileset.FindGetFileSetByRecv(conn);
                fileset.AddReceiver(context.EmployeeID);
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                conn.Close();
            }
            return fileset;
        }

		#endregion
	}
}
