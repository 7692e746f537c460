using System;
using System.Collections.Generic;

namespace Core.DataIO
{
	/// <summary>
	/// Keeps objects as records of the local store: add, update, delete and read them by id or
	/// by kind. No remote store exists, so every call is answered by the local store.
	/// </summary>
	public static class ServerStore
	{
		public delegate void StoreDelegate(bool error, StoreData data);

		/// <summary>Stores the object as a new record of this kind and returns its id.</summary>
		public static long addData(object data, StoreType type)
		{
			StoreItem item = new StoreItem
			{
				data = data,
				RTYPE = type,
				DateStore = SyncDate.SyncNow().Ticks,
				user = CurentUser.userid
			};
			if (!LocalStore.Insert(item))
			{
				return 0;
			}
			// The row's id is also its idData, the id callers keep.
			item.idData = item.ID;
			LocalStore.Update(item);
			return item.ID;
		}

		public static void addData(StoreDelegate callback, object data, StoreType type)
		{
			long id = addData(data, type);
			callback?.Invoke(id == 0, id == 0 ? new StoreData() : LocalStore.Get(id));
		}

		/// <summary>
		/// Writes the record over the stored one. A record with no date or user keeps the stored
		/// ones; a record not yet stored is added.
		/// </summary>
		public static bool updData(StoreItem item)
		{
			StoreData old = LocalStore.Get(item.ID);
			if (item.DateStore == 0)
			{
				item.DateStore = old.isEmpty ? SyncDate.SyncNow().Ticks : old[0].DateStore;
			}
			if (string.IsNullOrEmpty(item.user))
			{
				item.user = old.isEmpty ? CurentUser.userid : old[0].user;
			}
			if (old.isEmpty)
			{
				if (!LocalStore.Insert(item))
				{
					return false;
				}
			}
			item.idData = item.ID;
			return LocalStore.Update(item);
		}

		public static void delData(StoreDelegate callback, long id)
		{
			bool ok = LocalStore.Delete(id);
			callback?.Invoke(!ok, new StoreData());
		}

		public static StoreData getData(long id)
		{
			return LocalStore.Get(id);
		}

		/// <summary>The current user's records of these kinds, or null when the store fails.</summary>
		public static StoreData getData(List<StoreType> types)
		{
			return LocalStore.Get(types, SyncDate.SyncNow().AddYears(-100), SyncDate.SyncNow().AddYears(1));
		}

		/// <summary>Reads the records of these kinds dated in the range and answers on the main thread.</summary>
		public static void getData(StoreDelegate callback, List<StoreType> types, DateTime from, DateTime to)
		{
			LocalStore.Get(types, from, to, callback);
		}
	}
}
