// Stand-in for SQL Server (not SQL Server itself), for machines where SQL Server can't be had.
// It listens on a loopback port, speaks as much of TDS 7.4 as System.Data.SqlClient needs for
// FileTrans (login in clear, SQL batches, sp_executesql and stored procedure calls, local
// transactions), and runs each statement on PostgreSQL through Npgsql after TSql.Translate.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;
using NpgsqlTypes;

namespace SqlServerStandIn
{
	public sealed class TdsServer : IDisposable
	{
		private readonly string _postgres;
		/// <summary>
		/// Stored procedures live only in this process's memory, shared by every session and gone
		/// when it stops, unlike SQL Server, which keeps them in the database.
		/// </summary>
		private readonly ConcurrentDictionary<string, StoredProcedure> _procedures
			= new ConcurrentDictionary<string, StoredProcedure>( StringComparer.OrdinalIgnoreCase );
		private TcpListener _listener;

		/// <param name="postgres">Npgsql connection string of the stand-in's own database.</param>
		public TdsServer( string postgres )
		{
			_postgres = postgres;
		}

		/// <summary>
		/// The loopback port the server listens on, once started.
		/// </summary>
		public int Port { get; private set; }

		/// <summary>
		/// Empties the database, runs the schema's batches (separated by go lines) through the same
		/// path as any batch, then listens on the port (0: a free one).
		/// </summary>
		public void Start( string schemaPath , int port )
		{
			using( Session session = new Session( this , null ) )
			{
				session.Open();
				// Each start wipes the database and rebuilds it from the schema, unlike SQL
				// Server, whose data outlives a restart.
				new NpgsqlCommand( "drop schema public cascade; create schema public" , session.Postgres ).ExecuteNonQuery();
				foreach( string batch in Regex.Split( File.ReadAllText( schemaPath ) , @"^\s*go\s*$" , RegexOptions.Multiline | RegexOptions.IgnoreCase ) )
				{
					if( batch.Trim().Length == 0 )
						continue;
					Tokens tokens = new Tokens();
					session.Execute( batch , new List<NpgsqlParameter>() , tokens , false );
					if( tokens.LastError != null )
						throw new InvalidOperationException( "schema batch failed: " + tokens.LastError );
				}
			}
			_listener = new TcpListener( IPAddress.Loopback , port );
			_listener.Start();
			Port = ( (IPEndPoint)_listener.LocalEndpoint ).Port;
			_ = AcceptAsync();
		}

		private async Task AcceptAsync()
		{
			while( true )
			{
				TcpClient client;
				try
				{
					client = await _listener.AcceptTcpClientAsync();
				}
				catch( Exception )
				{
					return;
				}
				_ = Task.Run( () =>
				{
					using( client )
					using( Session session = new Session( this , client.GetStream() ) )
					{
						try
						{
							session.Run();
						}
						catch( IOException )
						{
						}
					}
				} );
			}
		}

		public void Dispose()
		{
			_listener?.Stop();
		}

		/// <summary>
		/// One client connection, with its own PostgreSQL connection and transaction.
		/// </summary>
		private sealed class Session : IDisposable
		{
			private const int PacketSize = 4096;
			private readonly TdsServer _server;
			private readonly Stream _stream;
			private NpgsqlTransaction _transaction;
			private long _transactionCount;

			public Session( TdsServer server , Stream stream )
			{
				_server = server;
				_stream = stream;
			}

			public NpgsqlConnection Postgres { get; private set; }

			public void Open()
			{
				Postgres = new NpgsqlConnection( _server._postgres );
				Postgres.Open();
			}

			public void Dispose()
			{
				Postgres?.Dispose();
			}

			public void Run()
			{
				byte type, status;
				byte[] message;
				while( ( message = Receive( out type , out status ) ) != null )
				{
					// The pool's reset flag: the connection starts anew, without the last transaction.
					if( ( status & 0x08 ) != 0 && _transaction != null )
					{
						// Only the transaction is dropped on a reset; SQL Server also restores the
						// rest of the session's state.
						_transaction.Rollback();
						_transaction = null;
					}
					Tokens tokens = new Tokens();
					switch( type )
					{
						case 0x12:
							Send( PreLoginReply() );
							continue;
						case 0x10:
							// Any login is accepted without checking the user or password, unlike
							// SQL Server.
							Open();
							tokens.LoginAck();
							tokens.EnvChange( 7 , new byte[] { 0x09 , 0x04 , 0xD0 , 0x00 , 0x34 } , new byte[0] );
							tokens.Done( 0xFD , 0 , 0 );
							break;
						case 0x01:
							Execute( Encoding.Unicode.GetString( message , AllHeaders( message ) , message.Length - AllHeaders( message ) ) ,
								new List<NpgsqlParameter>() , tokens , false );
							break;
						case 0x03:
							Call( new Reader( message , AllHeaders( message ) ) , tokens );
							break;
						case 0x0E:
							Transaction( BitConverter.ToUInt16( message , AllHeaders( message ) ) , tokens );
							break;
						case 0x06:
							tokens.Done( 0xFD , 0x0020 , 0 );
							break;
						default:
							tokens.Error( "TDS message type 0x" + type.ToString( "X2" ) + " is not supported" );
							tokens.Done( 0xFD , 0x0002 , 0 );
							break;
					}
					Send( tokens.ToArray() );
				}
			}

			private static int AllHeaders( byte[] message )
			{
				return BitConverter.ToInt32( message , 0 );
			}

			private static byte[] PreLoginReply()
			{
				// Option table: VERSION at offset 11 (6 bytes), ENCRYPTION at 17 (1 byte), end.
				return new byte[] { 0x00 , 0 , 11 , 0 , 6 , 0x01 , 0 , 17 , 0 , 1 , 0xFF ,
					15 , 0 , 0x07 , 0xD0 , 0 , 0 , 0x02 };
			}

			/// <summary>
			/// An RPC: sp_executesql (procedure id 10) or a stored procedure called by name.
			/// </summary>
			private void Call( Reader reader , Tokens tokens )
			{
				ushort nameLength = reader.UInt16();
				string sql;
				if( nameLength == 0xFFFF )
				{
					ushort id = reader.UInt16();
					reader.UInt16();
					// Only sp_executesql is handled among procedures called by ID, where SQL
					// Server accepts several more.
					if( id != 10 )
						throw new NotSupportedException( "procedure id " + id );
					sql = (string)reader.Parameter().Value;
					reader.Parameter();	// the parameters' declaration; each value carries its type
				}
				else
				{
					string name = reader.Unicode( nameLength );
					reader.UInt16();
					StoredProcedure procedure;
					if( !_server._procedures.TryGetValue( name , out procedure ) )
					{
						tokens.Error( "Could not find stored procedure '" + name + "'." );
						tokens.Done( 0xFE , 0x0002 , 0 );
						return;
					}
					sql = procedure.Body;
				}
				List<NpgsqlParameter> parameters = new List<NpgsqlParameter>();
				while( !reader.End )
					parameters.Add( reader.Parameter() );
				Execute( sql , parameters , tokens , true );
				tokens.ReturnStatus( 0 );
				tokens.Done( 0xFE , 0 , 0 );
			}

			private void Transaction( ushort request , Tokens tokens )
			{
				byte[] descriptor = BitConverter.GetBytes( _transactionCount );
				switch( request )
				{
					case 5:
						_transaction = Postgres.BeginTransaction();
						descriptor = BitConverter.GetBytes( ++_transactionCount );
						tokens.EnvChange( 8 , descriptor , new byte[0] );
						break;
					case 7:
						_transaction?.Commit();
						_transaction = null;
						tokens.EnvChange( 9 , new byte[0] , descriptor );
						break;
					case 8:
						_transaction?.Rollback();
						_transaction = null;
						tokens.EnvChange( 10 , new byte[0] , descriptor );
						break;
					default:
						tokens.Error( "transaction manager request " + request + " is not supported" );
						tokens.Done( 0xFD , 0x0002 , 0 );
						return;
				}
				tokens.Done( 0xFD , 0 , 0 );
			}

			/// <summary>
			/// Runs one batch: a create procedure is kept; anything else is translated and run, each
			/// result set and the rows affected going back as tokens, an error as an ERROR token.
			/// </summary>
			public void Execute( string sql , List<NpgsqlParameter> parameters , Tokens tokens , bool inProcedure )
			{
				byte done = inProcedure ? (byte)0xFF : (byte)0xFD;
				StoredProcedure procedure = TSql.ParseProcedure( sql );
				if( procedure != null )
				{
					// A procedure with an existing name is replaced silently, where SQL Server's
					// create procedure fails.
					_server._procedures[ procedure.Name ] = procedure;
					tokens.Done( done , 0 , 0 );
					return;
				}
				try
				{
					using( NpgsqlCommand command = new NpgsqlCommand( TSql.Translate( sql ) , Postgres , _transaction ) )
					{
						command.Parameters.AddRange( parameters.ToArray() );
						using( NpgsqlDataReader reader = command.ExecuteReader() )
						{
							do
							{
								if( reader.FieldCount == 0 )
									continue;
								tokens.Columns( reader );
								long rows = 0;
								while( reader.Read() )
								{
									tokens.Row( reader );
									rows++;
								}
								tokens.Done( done , 0x0010 , rows );
							}
							while( reader.NextResult() );
							if( reader.RecordsAffected >= 0 )
								tokens.Done( done , 0x0010 , reader.RecordsAffected );
						}
					}
				}
				catch( Exception e )
				{
					tokens.Error( e is PostgresException ? ( (PostgresException)e ).MessageText : e.Message );
					tokens.Done( done , 0x0002 , 0 );
				}
			}

			/// <summary>
			/// Reads one whole message, which may span several packets; null when the client has gone.
			/// </summary>
			private byte[] Receive( out byte type , out byte status )
			{
				MemoryStream message = new MemoryStream();
				byte[] header = new byte[8];
				type = 0;
				status = 0;
				byte packetStatus;
				do
				{
					try
					{
						_stream.ReadExactly( header );
					}
					catch( EndOfStreamException )
					{
						return null;
					}
					if( message.Length == 0 )
					{
						type = header[0];
						status = header[1];
					}
					packetStatus = header[1];
					byte[] body = new byte[ ( header[2] << 8 | header[3] ) - 8 ];
					_stream.ReadExactly( body );
					message.Write( body );
				}
				while( ( packetStatus & 0x01 ) == 0 );
				return message.ToArray();
			}

			/// <summary>
			/// Sends a reply (type 0x04) in packets of at most PacketSize bytes.
			/// </summary>
			private void Send( byte[] payload )
			{
				int offset = 0;
				byte id = 1;
				do
				{
					int length = Math.Min( PacketSize - 8 , payload.Length - offset );
					bool last = offset + length == payload.Length;
					_stream.Write( new byte[] { 0x04 , (byte)( last ? 1 : 0 ) , (byte)( ( length + 8 ) >> 8 ) , (byte)( length + 8 ) , 0 , 0 , id++ , 0 } );
					_stream.Write( payload , offset , length );
					offset += length;
				}
				while( offset < payload.Length );
				_stream.Flush();
			}
		}

		/// <summary>
		/// Reads an RPC request's fields and parameters.
		/// </summary>
		private sealed class Reader
		{
			private readonly byte[] _data;
			private int _offset;

			public Reader( byte[] data , int offset )
			{
				_data = data;
				_offset = offset;
			}

			public bool End
			{
				get { return _offset >= _data.Length; }
			}

			public byte Byte()
			{
				return _data[ _offset++ ];
			}

			public ushort UInt16()
			{
				_offset += 2;
				return BitConverter.ToUInt16( _data , _offset - 2 );
			}

			public string Unicode( int chars )
			{
				_offset += chars * 2;
				return Encoding.Unicode.GetString( _data , _offset - chars * 2 , chars * 2 );
			}

			private byte[] Bytes( int count )
			{
				_offset += count;
				return _data.AsSpan( _offset - count , count ).ToArray();
			}

			/// <summary>
			/// One parameter: name, status, TYPE_INFO and value. Strings go to PostgreSQL untyped, so
			/// that it infers the type from where they stand.
			/// </summary>
			public NpgsqlParameter Parameter()
			{
				NpgsqlParameter parameter = new NpgsqlParameter();
				parameter.ParameterName = Unicode( Byte() );
				Byte();
				byte type = Byte();
				switch( type )
				{
					case 0xE7:	// NVARCHAR
					case 0xEF:	// NCHAR
						UInt16();
						Bytes( 5 );
						ushort length = UInt16();
						parameter.NpgsqlDbType = NpgsqlDbType.Unknown;
						parameter.Value = length == 0xFFFF ? DBNull.Value : (object)Unicode( length / 2 );
						return parameter;
					case 0x24:	// GUIDN
					case 0x26:	// INTN
					case 0x68:	// BITN
						Byte();
						byte size = Byte();
						if( size == 0 )
							parameter.Value = DBNull.Value;
						else if( type == 0x24 )
							parameter.Value = new Guid( Bytes( 16 ) );
						else if( type == 0x68 )
							parameter.Value = Byte() != 0;
						else
						{
							byte[] value = new byte[8];
							Bytes( size ).CopyTo( value , 0 );
							long number = BitConverter.ToInt64( value , 0 );
							parameter.Value = size == 8 ? number : (object)(int)( size == 1 ? number : size == 2 ? (short)number : (int)number );
						}
						return parameter;
					default:
						throw new NotSupportedException( "parameter type 0x" + type.ToString( "X2" ) + " is not supported" );
				}
			}
		}

		/// <summary>
		/// Writes a reply's tokens. A DONE token is held back until the next token shows whether
		/// more follow, so the last one goes out without the 'more' bit.
		/// </summary>
		private sealed class Tokens
		{
			private static readonly DateTime Epoch = new DateTime( 1900 , 1 , 1 );
			private static readonly byte[] Collation = { 0x09 , 0x04 , 0xD0 , 0x00 , 0x34 };
			private readonly MemoryStream _buffer = new MemoryStream();
			private readonly BinaryWriter _out;
			private byte _doneToken;
			private ushort _doneStatus;
			private long _doneCount;
			private byte[] _scales;

			public Tokens()
			{
				_out = new BinaryWriter( _buffer , Encoding.Unicode );
			}

			public string LastError { get; private set; }

			private BinaryWriter Next()
			{
				if( _doneToken != 0 )
					WriteDone( (ushort)( _doneStatus | 0x0001 ) );
				return _out;
			}

			private void WriteDone( ushort status )
			{
				_out.Write( _doneToken );
				_out.Write( status );
				_out.Write( (ushort)0 );
				_out.Write( _doneCount );
				_doneToken = 0;
			}

			public void Done( byte token , ushort status , long count )
			{
				Next();
				_doneToken = token;
				_doneStatus = status;
				_doneCount = count;
			}

			public byte[] ToArray()
			{
				if( _doneToken != 0 )
					WriteDone( _doneStatus );
				return _buffer.ToArray();
			}

			private void BVarChar( string text )
			{
				_out.Write( (byte)text.Length );
				_out.Write( Encoding.Unicode.GetBytes( text ) );
			}

			public void LoginAck()
			{
				byte[] program = Encoding.Unicode.GetBytes( "SqlServerStandIn" );
				BinaryWriter w = Next();
				w.Write( (byte)0xAD );
				w.Write( (ushort)( 1 + 4 + 1 + program.Length + 4 ) );
				w.Write( (byte)1 );
				w.Write( new byte[] { 0x74 , 0x00 , 0x00 , 0x04 } );
				w.Write( (byte)( program.Length / 2 ) );
				w.Write( program );
				w.Write( new byte[] { 15 , 0 , 0x07 , 0xD0 } );
			}

			public void EnvChange( byte type , byte[] newValue , byte[] oldValue )
			{
				BinaryWriter w = Next();
				w.Write( (byte)0xE3 );
				w.Write( (ushort)( 3 + newValue.Length + oldValue.Length ) );
				w.Write( type );
				w.Write( (byte)newValue.Length );
				w.Write( newValue );
				w.Write( (byte)oldValue.Length );
				w.Write( oldValue );
			}

			public void ReturnStatus( int value )
			{
				Next().Write( (byte)0x79 );
				_out.Write( value );
			}

			public void Error( string message )
			{
				LastError = message;
				byte[] text = Encoding.Unicode.GetBytes( message );
				BinaryWriter w = Next();
				w.Write( (byte)0xAA );
				w.Write( (ushort)( 4 + 1 + 1 + 2 + text.Length + 1 + 1 + 4 ) );
				// Every error carries the same fixed number, state and severity whatever
				// PostgreSQL reported, unlike SQL Server, which sends each error's own.
				w.Write( 50000 );
				w.Write( (byte)1 );
				w.Write( (byte)16 );
				w.Write( (ushort)message.Length );
				w.Write( text );
				w.Write( (byte)0 );
				w.Write( (byte)0 );
				w.Write( 1 );
			}

			public void Columns( NpgsqlDataReader reader )
			{
				BinaryWriter w = Next();
				w.Write( (byte)0x81 );
				w.Write( (ushort)reader.FieldCount );
				_scales = new byte[ reader.FieldCount ];
				for( int i = 0 ; i < reader.FieldCount ; i++ )
				{
					w.Write( 0 );
					w.Write( (ushort)0x0001 );
					Type type = reader.GetFieldType( i );
					// 8-byte and 2-byte integers are declared and sent as 4-byte ones, unlike SQL
					// Server's bigint and smallint columns.
					if( type == typeof( int ) || type == typeof( long ) || type == typeof( short ) )
						w.Write( new byte[] { 0x26 , 4 } );
					else if( type == typeof( bool ) )
						w.Write( new byte[] { 0x68 , 1 } );
					else if( type == typeof( Guid ) )
						w.Write( new byte[] { 0x24 , 16 } );
					else if( type == typeof( DateTime ) )
						w.Write( new byte[] { 0x6F , 8 } );
					else if( type == typeof( decimal ) )
					{
						_scales[i] = (byte)( reader.GetColumnSchema()[i].NumericScale ?? 0 );
						w.Write( new byte[] { 0x6A , 17 , 38 , _scales[i] } );
					}
					else
					{
						w.Write( (byte)0xE7 );
						w.Write( (ushort)8000 );
						w.Write( Collation );
					}
					BVarChar( reader.GetName( i ) );
				}
			}

			public void Row( NpgsqlDataReader reader )
			{
				BinaryWriter w = Next();
				w.Write( (byte)0xD1 );
				for( int i = 0 ; i < reader.FieldCount ; i++ )
				{
					Type type = reader.GetFieldType( i );
					bool isNull = reader.IsDBNull( i );
					if( type == typeof( int ) || type == typeof( long ) || type == typeof( short ) )
					{
						w.Write( (byte)( isNull ? 0 : 4 ) );
						if( !isNull )
							w.Write( Convert.ToInt32( reader.GetValue( i ) ) );
					}
					else if( type == typeof( bool ) )
					{
						w.Write( (byte)( isNull ? 0 : 1 ) );
						if( !isNull )
							w.Write( reader.GetBoolean( i ) );
					}
					else if( type == typeof( Guid ) )
					{
						w.Write( (byte)( isNull ? 0 : 16 ) );
						if( !isNull )
							w.Write( reader.GetGuid( i ).ToByteArray() );
					}
					else if( type == typeof( DateTime ) )
					{
						w.Write( (byte)( isNull ? 0 : 8 ) );
						if( !isNull )
						{
							DateTime time = reader.GetDateTime( i );
							w.Write( ( time.Date - Epoch ).Days );
							w.Write( (uint)Math.Round( time.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond ) );
						}
					}
					else if( type == typeof( decimal ) )
					{
						w.Write( (byte)( isNull ? 0 : 17 ) );
						if( !isNull )
						{
							decimal value = reader.GetDecimal( i );
							byte[] magnitude = new byte[16];
							new BigInteger( decimal.Round( Math.Abs( value ) * (decimal)Math.Pow( 10 , _scales[i] ) ) )
								.ToByteArray().CopyTo( magnitude , 0 );
							w.Write( (byte)( value < 0 ? 0 : 1 ) );
							w.Write( magnitude );
						}
					}
					else if( isNull )
						w.Write( (ushort)0xFFFF );
					else
					{
						byte[] text = Encoding.Unicode.GetBytes( Convert.ToString( reader.GetValue( i ) ) );
						w.Write( (ushort)text.Length );
						w.Write( text );
					}
				}
			}
		}
	}
}
