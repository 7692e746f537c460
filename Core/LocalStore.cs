/*
 * Keeps the app's local data in one shared SQLite connection. It holds a per-user store of typed
 * items (YTSTORE), handbook entries, documents with their rows, login hashes, icon caches and
 * language-keyed info blobs. init must run first, because it assigns and opens the shared db field
 * and creates the tables that every other member queries. Store-item reads filter by a type list,
 * an inclusive tick range on DateStore and the current user id. Sync with null data fetches from
 * ServerStore, then replaces that local range. Most record methods catch and log exceptions,
 * returning a flag, null or 0, but the icon and info methods let them propagate.
 */
using Core.Common;
using Core.ServerIO;
using SQLite;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Diagnostics;

namespace Core.DataIO
{
	public static class LocalStore
	{
		const int DemoDataOfset = -1000000;

		/// <summary>
		/// Row shape for GetCache: INFO's id, lang and RDT without the data column.
		/// </summary>
		public class InfoCache
		{
			public int id { get; set; }
			public string lang { get; set; }
			public DateTime RDT { get; set; }
		}

		/// <summary>
		/// The one connection all members use. If init receives a non-null connection, it is stored
		/// here; nothing shown assigns it otherwise.
		/// </summary>
		public static SQLiteConnection db = null;
		//---DATABASE---region---
		public static void OpenDb()
		{
			// Reopens only when a connection object already exists; with db null the call does
			// nothing.
			if (db != null)
			{
				string path = Config.PlatformInfo.PathCombine(Config.PlatformInfo.AppFolder, (string)Config.Values["DBFile"]);
				db.Open(path);
			}
		}
		public static void CloseDb()
		{
			if (db != null)
				db.Close();
		}
		/// <summary>
		/// A non-null con replaces the shared connection, while null reuses the current one, as
		/// ReCreate does. If db is still null, Open throws, and the catch sets SyncLocalStore to
		/// false and logs the error. HANDBOOKITEM is also dropped and recreated here, so handbook
		/// entries last only until the next init, like documents.
		/// </summary>
		public static void init(SQLiteConnection con)
		{
			string path = Config.PlatformInfo.PathCombine(Config.PlatformInfo.AppFolder, (string)Config.Values["DBFile"]);
			try
			{
				if (con != null)
				{
					// link to pass db conection
					db = con;
				}
				db.Open(path);
				// SQL tracing and timing follow the debug-mode flag.
				db.Trace = db.TimeExecution = Config.isDebugMode;
				db.CreateTable<StoreItem>();
				db.CreateTable<Hashes>();
				db.CreateTable<StoreDocument>();
				db.CreateTable<IconCache>();
				db.CreateTable<BNKIconCache>();
				db.DropTable<HandBookItem>();
				db.CreateTable<HandBookItem>();
				db.CreateTable<Info>();
				// The DOCUMENT table, with its rows in DOCUMENTROW, is also dropped on every init.
				// Documents saved through DocumentSave last only until the next init call.
				db.DropTable<Document>();
				db.CreateTable<Document>();
				db.DropTable<DocumentRow>();
				db.CreateTable<DocumentRow>();
			}
			catch (Exception ex)
			{
				Config.Values["SyncLocalStore"] = false;
				Logger.Write(LogLevel.ERROR, "Ошибка инициализации локальной базы данных");
				Logger.LogException("LocalStore.init", ex);
			}
		}
		/// <summary>
		/// Drop first tries to empty YTSTORE in place. Only if that fails is the connection closed,
		/// the database file deleted and init rerun on the same connection object, rebuilding every
		/// table. Sync runs in both cases and reports through callback.
		/// </summary>
		public static void ReCreate(Events.ModifyDelegate callback)
		{
			if (!Drop())
			{
				Logger.Write(LogLevel.ERROR, "база данных поврежденна попытка пересоздания");
				db.Close();
				string path = Config.PlatformInfo.PathCombine(Config.PlatformInfo.AppFolder, (string)Config.Values["DBFile"]);
				Config.PlatformInfo.FileDelete(path);
				init(null);
			}
			Sync(callback);
		}

		public static List<T> HBLoad<T>(StoreType region)
		{
			// The region enum is bound as the HBID parameter, and each matching row is turned into
			// a T through its own Load.
			return db.Query<HandBookItem>("SELECT * FROM HANDBOOKITEM WHERE HBID = ?", region).Select<HandBookItem, T>(hb => hb.Load<T>()).ToList();
		}

		public static void HBDelete(HandBookItem hbi)
		{
			try
			{
				db.Delete(hbi);
			}
			catch (Exception ex)
			{
				Logger.LogException("LocalStore.init", ex);
			}
		}

		/// <summary>
		/// Negative ids are returned untouched with no write. Otherwise the + operator copies hbi
		/// into a fresh HandBookItem, which is updated when a row with that id exists and inserted
		/// otherwise. The copy's id is written back into hbi so an id assigned on insert reaches
		/// the caller. Any exception gives 0.
		/// </summary>
		public static int HBSave(HandBookItem hbi)
		{
			try
			{
				if (hbi.id < 0)
				{
					return hbi.id;
				}
				// Only ID is selected, because only the row count matters.
				List<HandBookItem> query = db.Query<HandBookItem>("SELECT ID FROM HANDBOOKITEM WHERE ID = ? ", hbi.id);
				HandBookItem NewHandBookItem = new HandBookItem() + hbi;
				if (query.Count > 0)
				{
					db.Update(NewHandBookItem);
				}
				else
				{
					db.Insert(NewHandBookItem);
				}
				hbi.id = NewHandBookItem.id;
				return NewHandBookItem.id;
			}
			catch (Exception ex)
			{
				Logger.LogException("LocalStore.HBSave", ex);
				return 0;
			}
		}

		public static void DocumentDelete(Document doc)
		{
			try
			{
				db.Delete(doc);
			}
			catch (Exception ex)
			{
				Logger.LogException("LocalStore.DocumentDelete", ex);
			}
		}

		/// <summary>
		/// Same save pattern as HBSave: negative ids are skipped, the copy is updated or inserted,
		/// the id is written back into doc, and 0 is returned on exception.
		/// </summary>
		public static int DocumentSave(Document doc)
		{
			try
			{
				if (doc.id < 0)
				{
					return doc.id;
				}
				List<Document> query = db.Query<Document>("SELECT ID FROM DOCUMENT WHERE ID = ?", doc.id);
				Document NewDocument = new Document() + doc;
				if (query.Count > 0)
				{
					db.Update(NewDocument);
				}
				else
				{
					db.Insert(NewDocument);
				}
				doc.id = NewDocument.id;
				return NewDocument.id;
			}
			catch (Exception ex)
			{
				Logger.LogException("LocalStore.DocumentSave", ex);
				return 0;
			}
		}

		/// <summary>
		/// Moving to forward one day lets the filter DATE &lt; to cover all of the 'to' day; a to
		/// on the 31st gives DATE &lt; the 1st of the next month. The MaxValue guard keeps AddDays
		/// from going past the largest DateTime. Dates are compared as invariant "yyyy-MM-dd"
		/// strings.
		/// </summary>
		public static List<T> DocumentGet<T>(List<StoreType> region, List<int> type, List<HandBookItem> hb1, DateTime from, DateTime to)
		{
			if (to < DateTime.MaxValue.AddDays(-1))
			{
				to = to.AddDays(1);
			}
			string sql = "SELECT * FROM DOCUMENT " + GetFilter(region, type, hb1) + " AND DATE >= '" + from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "' AND DATE < '" + to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "'";
			List<Document> docs = db.Query<Document>(sql);
			// When T is Document itself, rows are cast directly instead of going through Load.
			if (typeof(T).Equals(typeof(Document)))
			{
				return docs.Cast<T>().ToList();
			}
			return docs.Select<Document, T>(d => d.Load<T>()).ToList();
		}

		public static List<DateTime> DocumentGetDateYM(List<StoreType> region, HandBookItem hb1, List<int> type)
		{
			return DocumentGetDate(region, type, hb1, "%Y%m");
		}

		/// <summary>
		/// The region and type filters are added only for non-empty lists. Grouping by strftime
		/// with the bound format returns the latest DATE in each group, so "%Y%m" yields one date
		/// per month that has documents.
		/// </summary>
		private static List<DateTime> DocumentGetDate(List<StoreType> region, List<int> type, HandBookItem hb1, string format)
		{
			string sql = "SELECT MAX(DATE) FROM DOCUMENT WHERE 1=1 ";
			if (region != null && region.Count > 0)
			{
				sql = sql + " AND REGION IN (" + string.Join(",", region.Cast<int>()) + ")";
			}
			if (type != null && type.Count > 0)
			{
				sql = sql + " AND TYPE IN (" + string.Join(",", type) + ")";
			}
			sql += " GROUP BY strftime(?, DATE)";
			return db.Query<DateTime>(sql, format);
		}

		public static List<DateTime> DocumentGetMinMax(HandBookItem hb1)
		{
			// Earliest and latest documents by DATE; an empty table gives MinValue and MaxValue.
			List<Document> from = db.Query<Document>("SELECT * FROM DOCUMENT ORDER BY DATE LIMIT 1");
			List<Document> to = db.Query<Document>("SELECT * FROM DOCUMENT ORDER BY DATE DESC LIMIT 1");
			return new List<DateTime>
			{
				(from.Count > 0) ? from[0].date : DateTime.MinValue,
				(to.Count > 0) ? to[0].date : DateTime.MaxValue
			};
		}

		public static List<DateTime> DocumentGetMinMaxAll()
		{
			// Same query and empty-table defaults as DocumentGetMinMax.
			List<Document> from = db.Query<Document>("SELECT * FROM DOCUMENT ORDER BY DATE LIMIT 1");
			List<Document> to = db.Query<Document>("SELECT * FROM DOCUMENT ORDER BY DATE DESC LIMIT 1");
			return new List<DateTime>
			{
				(from.Count > 0) ? from[0].date : DateTime.MinValue,
				(to.Count > 0) ? to[0].date : DateTime.MaxValue
			};
		}

		public static List<DateTime> DocumentGetMonths(List<StoreType> region, List<int> type, List<HandBookItem> hb1)
		{
			// Within each calendar month of the filtered rows, the document with the lowest ID is
			// picked and its date returned. The result is one date per month, but not necessarily
			// the earliest date in that month.
			string sql = "SELECT * FROM DOCUMENT WHERE ID IN (SELECT MIN(ID) FROM DOCUMENT " + GetFilter(region, type, hb1) + " GROUP BY strftime('%Y%m', DATE))";
			return db.Query<Document>(sql).Select(d => d.date).ToList();
		}

		/// <summary>
		/// Returns an empty string when all three lists are null. Otherwise it starts with "WHERE
		/// 1=1" so each clause can begin with AND. A non-null but empty list produces "IN()", which
		/// SQLite accepts and which matches no row.
		/// </summary>
		private static string GetFilter(List<StoreType> region, List<int> type, List<HandBookItem> hb1)
		{
			if (region == null && type == null && hb1 == null)
			{
				return string.Empty;
			}
			string where = "WHERE 1=1";
			if (region != null)
			{
				where = where + " AND REGION IN(" + string.Join(",", region.Cast<int>()) + ")";
			}
			if (type != null)
			{
				where = where + " AND TYPE IN(" + string.Join(",", type) + ")";
			}
			// 0 is always in the HB1 list, so rows with HB1 0 pass any handbook filter; ids 5 and
			// 7 give "HB1 IN(0,5,7)".
			if (hb1 != null)
			{
				where = where + " AND HB1 IN(0," + string.Join(",", hb1.Select(h => h.id)) + ")";
			}
			return where;
		}

		public static void DocumentRowDelete(Document row)
		{
			try
			{
				db.Delete(row);
			}
			catch (Exception ex)
			{
				Logger.LogException("LocalStore.DocumentRowDelete", ex);
			}
		}

		/// <summary>
		/// Same save pattern, but row is reassigned to the copy, so an id assigned on insert is
		/// returned and not written back to the caller's object.
		/// </summary>
		public static int DocumentRowSave(DocumentRow row)
		{
			try
			{
				if (row.id < 0)
				{
					return row.id;
				}
				List<DocumentRow> query = db.Query<DocumentRow>("SELECT ID FROM DOCUMENTROW WHERE ID = ?", row.id);
				row = new DocumentRow() + row;
				if (query.Count > 0)
				{
					db.Update(row);
				}
				else
				{
					db.Insert(row);
				}
				return row.id;
			}
			catch (Exception ex)
			{
				Logger.LogException("LocalStore.DocumentRowSave", ex);
				return 0;
			}
		}

		public static List<T> DocumentRowGet<T>(int doc_id)
		{
			// Rows belong to a document through DID.
			return db.Query<DocumentRow>("SELECT * FROM DOCUMENTROW WHERE DID = ?", doc_id).Select(r => r.Load<T>()).ToList();
		}

		/// <summary>
		/// When the two users are equal, callback gets true at once. Otherwise each old-user row
		/// with positive idData and DateStore is reloaded through Get by its idData value, given to
		/// NewUser, updated locally and sent to ServerStore.addData with no callback. Rows that Get
		/// returns empty are skipped.
		/// </summary>
		public static void ChangeUserId(string OldUser, string NewUser, Events.ModifyDelegate callback)
		{
			if (OldUser == NewUser)
			{
				callback?.Invoke(true);
				return;
			}
			string sql = "SELECT idData as id, DateStore as tiks FROM YTSTORE WHERE idData > 0 AND DateStore > 0 AND user = ?";
			foreach (SyncReq item in db.Query<SyncReq>(sql, OldUser))
			{
				StoreData data = Get(item.id);
				if (data.isEmpty)
				{
					continue;
				}
				StoreItem storeData = data[0];
				storeData.user = NewUser;
				Update(storeData);
				ServerStore.addData(null, storeData.data, storeData.RTYPE);
			}
			callback?.Invoke(true);
		}

		/// <summary>
		/// Set to true at the end of Sync.
		/// </summary>
		public static bool isSync = true;
		public static void Sync(Events.ModifyDelegate callback)
		{
			// Makes sure a Hashes row exists for the current user before the store rows are read.
			LocalStore.VerefyHash();

			string sql = "SELECT idData as id, DateStore as tiks FROM YTSTORE WHERE user = ?";
			List<SyncReq> lst = db.Query<SyncReq>(sql, CurentUser.userid);
			List<long> ids = new List<long>();
			List<string> tiks = new List<string>();
			foreach (SyncReq item in lst)
			{
				// Rows with non-positive idData, such as the negative ids from NewId, or with no
				// stored time are left out.
				if (item.tiks > 0 && item.id > 0)
				{
					ids.Add(item.id);
					// "HH" is the 24-hour clock, so 13:05 and 01:05 format apart. Ticks are the
					// .NET 100 ns count since year 1.
					tiks.Add(new DateTime(item.tiks).ToString("yyyyMMddHHmmss"));
				}
			}
			// Ids and their formatted times are paired by index in two parallel lists.
			Dictionary<string, object> di = new Dictionary<string, object>();
			di.Add("ids", ids);
			di.Add("tiks", tiks);
			isSync = true;
			callback?.Invoke(false);
		}

		/// <summary>
		/// With null data, the server is asked for the range and this method reruns with the
		/// result; on an error response nothing happens. Empty data leaves local rows alone.
		/// Non-empty data deletes the current user's rows of those types whose DateStore lies
		/// inside the inclusive tick range, then inserts each item. There is no transaction, so an
		/// exception midway leaves the delete done and the inserts partial.
		/// </summary>
		public static void Sync(StoreData data, List<StoreType> types, DateTime dtFrom, DateTime dtTo)
		{
			if (data == null)
			{
				ServerStore.getData(delegate (bool error, StoreData storeData)
				{
					if (!error)
					{
						Sync(storeData, types, dtFrom, dtTo);
					}
				}, types, dtFrom, dtTo);
				return;
			}
			if (!data.isEmpty)
			{
				// Starting with "(0" keeps the IN list valid with no types, and type 0 is always
				// included; types 3 and 5 give "(0,3,5)".
				string tmpIds = "(0";
				foreach (StoreType val in types)
				{
					tmpIds = tmpIds + "," + ((int)val).ToString(CultureInfo.InvariantCulture);
				}
				tmpIds += ")";
				string deleteSQL = "DELETE FROM YTSTORE WHERE Typ IN " + tmpIds + " AND DateStore >= " + dtFrom.Ticks.ToString(CultureInfo.InvariantCulture) + " AND DateStore <= " + dtTo.Ticks.ToString(CultureInfo.InvariantCulture) + " AND user = ?";
				try
				{
					int deleted = db.Execute(deleteSQL, CurentUser.userid);
					Logger.Write(LogLevel.TRACE, "Удаленно:" + deleted.ToString(CultureInfo.InvariantCulture));
					foreach (StoreItem item in data)
					{
						db.Insert(item);
					}
				}
				catch (Exception ex)
				{
					Logger.LogException("LocalStore.Sync", ex);
				}
			}
		}

		/// <summary>
		/// Default window is from 100 years before to one year after SyncNow.
		/// </summary>
		public static void Get(StoreType type, ServerStore.StoreDelegate success)
		{
			DateTime dtFrom = SyncDate.SyncNow().AddYears(-100);
			DateTime dtTo = SyncDate.SyncNow().AddYears(1);
			Get(new List<StoreType> { type }, dtFrom, dtTo, success);
		}

		public static void Get(StoreType type, DateTime dtFrom, DateTime dtTo, ServerStore.StoreDelegate success)
		{
			Get(new List<StoreType> { type }, dtFrom, dtTo, success);
		}

		/// <summary>
		/// The SQL and the user id are captured before the task starts, so a later user change does
		/// not affect this query. The query runs on a background task that reopens the database
		/// first. The result reaches success on the main thread with error false. On an exception
		/// it is only logged and success is never called.
		/// </summary>
		public static void Get(List<StoreType> types, DateTime dtFrom, DateTime dtTo, ServerStore.StoreDelegate success)
		{
			string tmpIds = "(0";
			foreach (StoreType val in types)
			{
				tmpIds = tmpIds + "," + ((int)val).ToString(CultureInfo.InvariantCulture);
			}
			tmpIds += ")";
			string sql = "SELECT * FROM YTSTORE WHERE Typ IN " + tmpIds + " AND DateStore >= " + dtFrom.Ticks.ToString(CultureInfo.InvariantCulture) + " AND DateStore <= " + dtTo.Ticks.ToString(CultureInfo.InvariantCulture) + " AND user = ? ORDER BY Typ, DateStore DESC";
			string user = CurentUser.userid;
			Task.Factory.StartNew(delegate
			{
				try
				{
					StoreData ret = new StoreData();
					db.Open(Config.PlatformInfo.PathCombine(Config.PlatformInfo.AppFolder, (string)Config.Values["DBFile"]));
					ret.AddRange(db.Query<StoreItem>(sql, user));
					Config.PlatformInfo.InvokeOnMainThread(delegate
					{
						success.Invoke(false, ret);
					});
				}
				catch (Exception ex)
				{
					Logger.LogException("LocalStore.Get", ex);
				}
			});
		}

		/// <summary>
		/// Synchronous form of the query above; it returns null on failure, whereas Get(long)
		/// returns an empty StoreData.
		/// </summary>
		public static StoreData Get(List<StoreType> types, DateTime dtFrom, DateTime dtTo)
		{
			string tmpIds = "(0";
			foreach (StoreType val in types)
			{
				tmpIds = tmpIds + "," + ((int)val).ToString(CultureInfo.InvariantCulture);
			}
			tmpIds += ")";
			string sql = "SELECT * FROM YTSTORE WHERE Typ IN " + tmpIds + " AND DateStore >= " + dtFrom.Ticks.ToString(CultureInfo.InvariantCulture) + " AND DateStore <= " + dtTo.Ticks.ToString(CultureInfo.InvariantCulture) + " AND user = ? ORDER BY Typ, DateStore DESC";
			try
			{
				StoreData ret = new StoreData();
				db.Open(Config.PlatformInfo.PathCombine(Config.PlatformInfo.AppFolder, (string)Config.Values["DBFile"]));
				ret.AddRange(db.Query<StoreItem>(sql, CurentUser.userid));
				return ret;
			}
			catch (Exception ex)
			{
				Logger.LogException("LocalStore.Get", ex);
				return null;
			}
		}

		/// <summary>
		/// Returns a one-item StoreData only for a found row with non-null data. Every other
		/// outcome, including a logged exception, gives an empty StoreData, which ChangeUserId
		/// checks through isEmpty.
		/// </summary>
		public static StoreData Get(long idData)
		{
			try
			{
				StoreItem item = db.Get<StoreItem>(idData);
				if (item != null && item.data != null)
				{
					return new StoreData { item };
				}
			}
			catch (Exception ex)
			{
				Logger.LogException("LocalStore.Get", ex);
			}
			return new StoreData();
		}

		public static bool Update(StoreItem data)
		{
			try
			{
				db.Update(data);
				return true;
			}
			catch (Exception ex)
			{
				Logger.LogException("LocalStore.Update", ex);
				return false;
			}
		}

		/// <summary>
		/// Changes Typ only on the current user's rows with this idData.
		/// </summary>
		public static bool Update(long idData, StoreType typ)
		{
			try
			{
				db.Execute("UPDATE YTSTORE SET Typ = ? WHERE user = ? AND idData = ?", (int)typ, CurentUser.userid, idData);
				return true;
			}
			catch (Exception ex)
			{
				Logger.LogException("LocalStore.Update", ex);
				return false;
			}
		}

		/// <summary>
		/// Matches the ID column, not idData, and only for the current user.
		/// </summary>
		public static bool Delete(long id)
		{
			try
			{
				db.Execute("DELETE FROM YTSTORE WHERE ID = ?  AND user = ?", id, CurentUser.userid);
				return true;
			}
			catch (Exception ex)
			{
				Logger.LogException("LocalStore.Delete", ex);
				return false;
			}
		}

		public static bool Delete(StoreItem data)
		{
			try
			{
				db.Delete(data);
				return true;
			}
			catch (Exception ex)
			{
				Logger.LogException("LocalStore.Delete", ex);
				return false;
			}
		}

		public static bool Delete(StoreType typ)
		{
			try
			{
				// PERSSettings rows are removed for every user; other types only for the current
				// user.
				if (typ == StoreType.PERSSettings)
				{
					db.Execute("DELETE FROM YTSTORE WHERE Typ = ?", (int)typ);
				}
				else
				{
					db.Execute("DELETE FROM YTSTORE WHERE Typ = ? AND user = ?", (int)typ, CurentUser.userid);
				}
				return true;
			}
			catch (Exception ex)
			{
				Logger.LogException("LocalStore.Delete", ex);
				return false;
			}
		}

		public static bool Insert(StoreItem data)
		{
			try
			{
				db.Insert(data);
				return true;
			}
			catch (Exception ex)
			{
				Logger.LogException("LocalStore.Insert", ex);
				return false;
			}
		}

		/// <summary>
		/// Recreates only YTSTORE; a false return makes ReCreate delete and rebuild the whole file.
		/// </summary>
		public static bool Drop()
		{
			try
			{
				db.DropTable<StoreItem>();
				db.CreateTable<StoreItem>();
				return true;
			}
			catch (Exception ex)
			{
				Logger.LogException("LocalStore.Drop", ex);
				return false;
			}
		}

		/// <summary>
		/// Each call returns one below the current minimum negative idData and stores it in
		/// Config's DemoID. Two calls without an insert in between return the same id. On exception
		/// it returns -1.
		/// </summary>
		public static long NewId()
		{
			try
			{
				// Only the negative local ids are considered, so server ids never meet them. MIN
				// over no rows yields 0, which is replaced by -1000, so the first id handed out is -1001.
				StoreItem si = db.Query<StoreItem>("SELECT MIN(idData) idData FROM YTSTORE where idData < 0")[0];
				if (si.idData == 0)
				{
					si.idData = -1000;
				}
				Config.Values["DemoID"] = si.idData - 1;
				return Convert.ToInt64(Config.Values["DemoID"]);
			}
			catch (Exception ex)
			{
				Logger.LogException("LocalStore.NewId", ex);
				return -1L;
			}
		}

		/// <summary>
		/// Target for queries that alias idData as id and DateStore as tiks.
		/// </summary>
		private class SyncReq
		{
			public long id { get; set; }

			public long tiks { get; set; }
		}

		/// <summary>
		/// Looks up Hashes by the current user id as key, and yields null when the stored userid is
		/// blank. Callers wrap it in try because db.Get can throw.
		/// </summary>
		private static Hashes CurrentHash
		{
			get
			{
				Hashes h = db.Get<Hashes>(CurentUser.userid);
				if (!string.IsNullOrWhiteSpace(h.userid))
				{
					return h;
				}
				return null;
			}
		}

		/// <summary>
		/// Inserts only when CurrentHash is null, so an existing stored hash is never overwritten
		/// here.
		/// </summary>
		private static void VerefyHash()
		{
			try
			{
				if (CurrentHash == null)
				{
					db.Insert(new Hashes { hash = CurentUser.DbKey, userid = CurentUser.userid });
				}
			}
			catch (Exception ex)
			{
				Logger.LogException("LocalStore.VerefyHash", ex);
			}
		}

		/// <summary>
		/// Demo sign-in always passes. Otherwise the stored hash must equal CurentUser.DbKey, and
		/// any exception means false.
		/// </summary>
		public static bool CanLogin
		{
			get
			{
				try
				{
					if (CurentUser.authType == AuthType.Demo)
					{
						return true;
					}
					Hashes cur = CurrentHash;
					return (cur != null && cur.hash == CurentUser.DbKey);
				}
				catch (Exception ex)
				{
					Logger.LogException("LocalStore.CanLogin", ex);
					return false;
				}
			}
		}

		/// <summary>
		/// Deletes the Hashes row whose key equals the given string, so CanLogin fails for that key
		/// until a hash is stored again.
		/// </summary>
		public static void ForgotPassword(string email)
		{
			try
			{
				db.Delete<Hashes>(email);
			}
			catch (Exception ex)
			{
				Logger.LogException("LocalStore.ForgotPassword", ex);
			}
		}

		/// <summary>
		/// The new password is hashed with Crypto.Hash and stored in the existing hash row.
		/// CurentUser.pwd then takes the hashed value and DbKey is cleared. Nothing changes when no
		/// row exists.
		/// </summary>
		public static void ResetPwd(string newpwd)
		{
			try
			{
				newpwd = Crypto.Hash(newpwd);
				Hashes cur = CurrentHash;
				if (cur != null)
				{
					cur.hash = newpwd;
					db.Update(cur);

					CurentUser.pwd = newpwd;
					CurentUser.DbKey = string.Empty;
				}
			}
			catch (Exception ex)
			{
				Logger.LogException("LocalStore.ResetPwd", ex);
			}
		}

		public static void DeleteDoc(StoreDocument doc)
		{
			try
			{
				db.Delete<StoreDocument>(doc.docid);
			}
			catch (Exception ex)
			{
				Logger.LogException("LocalStore.DeleteDoc", ex);
			}
		}

		public static List<StoreDocument> GetDocs(long storeid, StoreDocumentType t)
		{
			try
			{
				// Matches on the current user, storeid and type in DOCUMENTS; returns null on
				// error.
				string sql = $"SELECT * FROM DOCUMENTS WHERE userid = ? AND storeid = {storeid} AND type = {(int)t} ";
				return db.Query<StoreDocument>(sql, CurentUser.userid);
			}
			catch (Exception ex)
			{
				Logger.LogException("LocalStore.GetDocs", ex);
				return null;
			}
		}

		/// <summary>
		/// Returns a document only on exactly one match; zero or several matches give null.
		/// </summary>
		public static StoreDocument GetDoc(long storeid, StoreDocumentType t)
		{
			try
			{
				string sql = $"SELECT * FROM DOCUMENTS WHERE userid = ? AND storeid = {storeid} AND type = {(int)t} ";
				List<StoreDocument> lst = db.Query<StoreDocument>(sql, CurentUser.userid);
				if (lst.Count == 1)
				{
					return lst[0];
				}
			}
			catch (Exception ex)
			{
				Logger.LogException("LocalStore.GetDoc", ex);
			}
			return null;
		}

		/// <summary>
		/// Same single-match rule as above, keyed by docid.
		/// </summary>
		public static StoreDocument GetDoc(int docid)
		{
			try
			{
				string sql = $"SELECT * FROM DOCUMENTS WHERE userid = ? AND docid = {docid} ";
				List<StoreDocument> lst = db.Query<StoreDocument>(sql, CurentUser.userid);
				if (lst.Count == 1)
				{
					return lst[0];
				}
			}
			catch (Exception ex)
			{
				Logger.LogException("LocalStore.GetDoc", ex);
			}
			return null;
		}

		/// <summary>
		/// A non-negative docid means update. A negative docid with a known storeid and type first
		/// looks for an existing row to take its docid. If none is found, the document is inserted
		/// and the lookup runs again so doc learns its stored docid.
		/// </summary>
		public static void SetDocument(StoreDocument doc)
		{
			try
			{
				if (doc.docid >= 0)
				{
					db.Update(doc);
				}
				else if (doc.storeid >= 0 && doc.type != StoreDocumentType.Unknown)
				{
					SetDocumentId(doc);
				}
				if (doc.docid >= 0)
				{
					db.Update(doc);
				}
				else
				{
					db.Insert(doc);
					SetDocumentId(doc);
				}
			}
			catch (Exception ex)
			{
				Logger.LogException("LocalStore.SetDocument", ex);
			}
		}

		/// <summary>
		/// docid is set only when exactly one row matches, so an ambiguous match leaves it
		/// unchanged.
		/// </summary>
		private static void SetDocumentId(StoreDocument doc)
		{
			string sql = $"SELECT * FROM DOCUMENTS WHERE userid = ? AND storeid = {doc.storeid} AND type = {(int)doc.type} ";
			List<StoreDocument> lst = db.Query<StoreDocument>(sql, CurentUser.userid);
			if (lst.Count == 1)
			{
				doc.docid = lst[0].docid;
			}
		}

		/// <summary>
		/// Gives the ICONCACHE key prefix for each kind; any other kind throws.
		/// </summary>
		public static string IconCachePref(IconCacheKind kind)
		{
			switch (kind)
			{
				case IconCacheKind.PS2Group: return "pg";
				case IconCacheKind.PS2Service: return "ps";
			}
			throw new Exception("Unknown icon cache type!");
		}
		#region Icons
		//--------------ICONS----------------

		public static byte[] GetIcon(string id)
		{
			// Returns data only when it is non-empty. A row holding null or empty data is deleted
			// and null returned.
			var cache = db.Query<IconCache>(@"select DATA from ICONCACHE
                  where ID = ?", id);
			if (cache.Count > 0 && cache[0].data != null && cache[0].data.Length != 0)
				return cache[0].data;
			else if (cache.Count > 0)
				db.Execute(@"delete from ICONCACHE
                      where ID = ?", id);
			return null;
		}

		public static byte[] GetBnkIconByHash(string id, string hash)
		{
			var cache = db.Query<BNKIconCache>(@"select HASH, DATA from BNKICONCACHE
                  where ID = ?", id);
			if (cache.Count > 0)
			{
				// A different hash or empty data removes the cached row. Null data with a matching
				// hash returns null without deleting.
				if (cache[0].hash != hash || (cache[0].data != null && cache[0].data.Length == 0))
				{
					db.Execute(@"delete from BNKICONCACHE
                      where ID = ?", id);
					return null;
				}
				return cache[0].data;
			}
			return null;
		}

		public static void PutBnkIconWithHash(string id, string hash, byte[] data)
		{
			// Inserts without removing an existing row first, unlike PutIconWithHash.
			var update = db.CreateCommand(@"insert into BNKICONCACHE
                  (ID, HASH, DATA)
                  values
                  (@ID, @HASH, @DATA)");
			update.Bind("@ID", id);
			update.Bind("@HASH", hash);
			update.Bind("@DATA", data);
			update.ExecuteNonQuery();
		}

		public static byte[] GetIconByHash(IconCacheKind kind, long id, uint hash)
		{
			// The cache key is the kind prefix plus the numeric id; PS2Group with id 42 gives
			// "pg42".
			var cache = db.Query<IconCache>(@"select HASH, DATA from ICONCACHE
                  where ID = '" + IconCachePref(kind) + id + "'");
			if (cache.Count > 0)
			{
				if (cache[0].hash != hash || (cache[0].data != null && cache[0].data.Length == 0))
				{
					db.Execute(@"delete from ICONCACHE
                      where ID = '" + IconCachePref(kind) + id + "'");
					return null;
				}
				return cache[0].data;
			}
			return null;
		}

		public static byte[] GetIconById(IconCacheKind kind, long id)
		{
			// Same key as GetIconByHash, but no hash check and nothing is deleted.
			var cache = db.Query<IconCache>(@"select HASH, DATA from ICONCACHE
                  where ID = '" + IconCachePref(kind) + id + "'");
			if (cache.Count > 0)
			{
				return cache[0].data;
			}
			return null;
		}

		public static void PutIconWithHash(IconCacheKind kind, long id, uint hash, byte[] data)
		{
			var cacheId = IconCachePref(kind) + id;
			// Delete then insert, so each key holds one row with the new hash and data.
			var delete = db.CreateCommand(@"delete from ICONCACHE
                  where ID = @ID");
			delete.Bind("@ID", cacheId);
			delete.ExecuteNonQuery();
			var update = db.CreateCommand(@"insert into ICONCACHE
                  (ID, HASH, DATA)
                  values
                  (@ID, @HASH, @DATA)");
			update.Bind("@ID", IconCachePref(kind) + id);
			update.Bind("@HASH", hash);
			update.Bind("@DATA", data);
			update.ExecuteNonQuery();
		}

		/// <summary>
		/// Same delete-then-insert as PutIconWithHash, but no HASH value is written.
		/// </summary>
		public static void PutIcon(string id, byte[] data)
		{
			var delete = db.CreateCommand(@"delete from ICONCACHE
                  where ID = @ID");
			delete.Bind("@ID", id);
			delete.ExecuteNonQuery();
			var update = db.CreateCommand(@"insert into ICONCACHE
                  (ID, DATA)
                  values
                  (@ID, @DATA)");
			update.Bind("@ID", id);
			update.Bind("@DATA", data);
			update.ExecuteNonQuery();
		}

		public static void ClearOldIcons()
		{
			// Removes only rows whose VERSION is below zero.
			db.Execute(@"delete from ICONCACHE
                  where VERSION < 0");
		}

		public static void ClearAllIcons()
		{
			db.Execute(@"delete from ICONCACHE ");
		}
		#endregion Icons

		public static void ClearInfo()
		{
			db.Execute("delete from INFO");
		}

		public static Info GetInfo(int id, string lang)
		{
			// Language is upper-cased and the first match's RDT and DATA are returned, or null
			// when none match.
			var cache = db.Query<Info>(@"select RDT, DATA from INFO
                  where ID = " + Convert.ToString(id) + " and LANG=?", lang.ToUpper());
			if (cache.Count > 0)
				return cache[0];
			return null;
		}

		public static int GetInfoCount()
		{
			var cache = db.Query<int>(@"select count(*) from INFO");
			return cache[0];
		}
		public static void SetInfo(int id, string lang, byte[] DATA)
		{
			SQLiteCommand cmd = null;
			// Matching uses upper(coalesce(LANG,'')), so a row stored with null LANG matches an
			// empty lang. No match means insert; otherwise RDT and DATA are updated. RDT always
			// takes the local current time.
			string sql = $"select * from INFO where ID = {Convert.ToString(id)} and upper(coalesce(LANG,''))=?";
			var cache = db.Query<Info>(sql, lang.ToUpper());
			if (cache.Count == 0)
			{
				cmd = db.CreateCommand($"insert into INFO(id, lang, RDT, data) values(@ID, @LANG, @RDT, @DATA)");
				cmd.Bind("@ID", id);
				cmd.Bind("@LANG", lang.ToUpper());
				cmd.Bind("@RDT", DateTime.Now);
				cmd.Bind("@DATA", DATA);
			}
			else
			{
				cmd = db.CreateCommand($"update INFO set RDT=@RDT, DATA=@DATA where ID = @ID and LANG=@LANG");
				cmd.Bind("@RDT", DateTime.Now);
				cmd.Bind("@DATA", DATA);
				cmd.Bind("@ID", id);
				cmd.Bind("@LANG", lang.ToUpper());
			}
			if (cmd != null)
			{
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Keeps the newest RDT per id across languages; id 3 with EN and RU rows ends up with the
		/// later of the two times.
		/// </summary>
		public static Dictionary<int, DateTime> GetCache()
		{
			Dictionary<int, DateTime> cache = new Dictionary<int, DateTime>();
			List<InfoCache> lst = db.Query<InfoCache>("select id, lang, RDT from Info");
			if (lst.Count > 0)
			{
				foreach (InfoCache item in lst)
				{
					if (cache.ContainsKey(item.id) && cache[item.id] < item.RDT)
						cache[item.id] = item.RDT;
					else if (!cache.ContainsKey(item.id))
						cache.Add(item.id, item.RDT);
				}
			}
			return cache;
		}
		
		/// <summary>
		/// Sends three unencrypted requests for item index in EN, RU and UA. Each callback stores
		/// its bytes under its own language, only when the response has no error, carries data and
		/// is non-empty.
		/// </summary>
		private static void SequentialyLoadInfo(int index)
		{
			ServerExchange.DoCmd(ServerCmd.getinfoitemen, EncryptRequestType.notcrypt, delegate (ServerResponce res)
			{
				if (res is { isError: false, data: { } })
				{
					var img = (byte[])res[typeof(byte[])];
					if (img.Length != 0)
					{
						SetInfo(index, "EN", img);
					}
				}
			}, index);
			ServerExchange.DoCmd(ServerCmd.getinfoitemru, EncryptRequestType.notcrypt, delegate (ServerResponce res)
			{
				if (res is { isError: false, data: { } })
				{
					var img = (byte[])res[typeof(byte[])];
					if (img.Length != 0)
					{
						SetInfo(index, "RU", img);
					}
				}
			}, index);
			ServerExchange.DoCmd(ServerCmd.getinfoitemua, EncryptRequestType.notcrypt, delegate (ServerResponce res)
			{
				if (res is { isError: false, data: { } })
				{
					var img = (byte[])res[typeof(byte[])];
					if (img.Length != 0)
					{
						SetInfo(index, "UA", img);
					}
				}
			}, index);
		}
	}
}
