using System;
using System.Collections.Generic;
using System.Linq;

namespace Core.DataIO
{
	/// <summary>
	/// The local store's connection, on top of sqlite-net. It is made with no arguments (the
	/// platform head registers one) and opens its file on Open. Dates are stored as text, so
	/// SQL can compare them with 'yyyy-MM-dd' strings.
	/// </summary>
	public class SQLiteConnection
	{
		private SQLite.SQLiteConnection _con = null;
		private string _path = null;
		private bool _trace = false;
		private bool _timeExecution = false;
		private readonly object _lock = new object();

		private SQLite.SQLiteConnection Con
		{
			get
			{
				SQLite.SQLiteConnection con = _con;
				if (con == null)
				{
					throw new InvalidOperationException("The local store is not open.");
				}
				return con;
			}
		}

		/// <summary>Opens the file, or keeps the connection when it is open on this file already.</summary>
		public void Open(string path)
		{
			lock (_lock)
			{
				if (_con != null && _path == path)
				{
					return;
				}
				_con?.Close();
				_con = new SQLite.SQLiteConnection(path, SQLite.SQLiteOpenFlags.ReadWrite | SQLite.SQLiteOpenFlags.Create | SQLite.SQLiteOpenFlags.FullMutex, false);
				_con.Trace = _trace;
				_con.TimeExecution = _timeExecution;
				_path = path;
			}
		}

		public void Close()
		{
			lock (_lock)
			{
				_con?.Close();
				_con = null;
				_path = null;
			}
		}

		public bool Trace
		{
			get { return _trace; }
			set
			{
				_trace = value;
				if (_con != null)
				{
					_con.Trace = value;
				}
			}
		}

		public bool TimeExecution
		{
			get { return _timeExecution; }
			set
			{
				_timeExecution = value;
				if (_con != null)
				{
					_con.TimeExecution = value;
				}
			}
		}

		public SQLite.CreateTableResult CreateTable<T>()
		{
			return Con.CreateTable<T>();
		}

		public int DropTable<T>() where T : new()
		{
			return Con.DropTable<T>();
		}

		/// <summary>
		/// Rows of the query. For a single-value type (a number, text or date) the first column
		/// of each row is returned.
		/// </summary>
		public List<T> Query<T>(string query, params object[] args) where T : new()
		{
			if (IsScalar(typeof(T)))
			{
				return Con.QueryScalars<T>(query, args);
			}
			return Con.Query<T>(query, args);
		}

		public int Execute(string query, params object[] args)
		{
			return Con.Execute(query, args);
		}

		public SQLite.SQLiteCommand CreateCommand(string cmdText, params object[] args)
		{
			return Con.CreateCommand(cmdText, args);
		}

		public T Get<T>(object pk) where T : new()
		{
			return Con.Get<T>(pk);
		}

		public int Insert(object obj)
		{
			return Con.Insert(obj);
		}

		public int Update(object obj)
		{
			return Con.Update(obj);
		}

		public int Delete(object objectToDelete)
		{
			return Con.Delete(objectToDelete);
		}

		public int Delete<T>(object primaryKey)
		{
			return Con.Delete<T>(primaryKey);
		}

		private static bool IsScalar(Type type)
		{
			return type.IsPrimitive || type == typeof(DateTime) || type == typeof(decimal) || type == typeof(string);
		}
	}
}
