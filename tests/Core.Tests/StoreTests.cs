/*
 * Checks the local store. Objects saved through ServerStore are serialized and read back after the
 * database is closed and reopened. Updates keep the stored date, and deleting empties a kind.
 * Other tests cover LocalStore's documents with rows, cached info pages, bank icons kept by hash,
 * new local ids and the user-change callback. Each test calls Config.init on a fresh TestPlatform,
 * so every store starts in an empty folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Core.Common;
using Core.DataIO;
using Xunit;

namespace Core.Tests
{
	public class StoreTests
	{
		/// <summary>
		/// Doc's JSON form is what gets stored; members marked JSON.Ignore are left out, so Temp
		/// reads back as null and Item is never serialized.
		/// </summary>
		public class Doc : IStoreable
		{
			/// <summary>
			/// A public field rather than a property; Item copies it into StoreItem.ID.
			/// </summary>
			public long idData;
			public string Name { get; set; }
			public decimal Sum { get; set; }
			public DateTime Created { get; set; }
			public byte[] XML { get; set; }
			public List<string> Rows { get; set; } = new List<string> { "default" };
			[JSON.Ignore]
			public string Temp { get; set; }
			[JSON.Ignore]
			public StoreItem Item => new StoreItem { data = this, ID = idData, RDT = new DateTime(), RTYPE = StoreType.CHECK };
		}

		[Fact]
		public void StoredObjectReadsBackAfterRestart()
		{
			TestPlatform platform = new TestPlatform();
			Config.init(platform, new SQLiteConnection(), null);
			// The values cover decimal, DateTime with seconds, byte array and list round trips;
			// Temp is set only to show that it is dropped.
			Doc doc = new Doc { Name = "Чек 1", Sum = 12.34m, Created = new DateTime(2024, 5, 6, 7, 8, 9), XML = new byte[] { 1, 2, 3 }, Rows = new List<string> { "a", "b" }, Temp = "x" };
			// addData returns the new row's id, which must be positive.
			doc.idData = ServerStore.addData(doc, StoreType.CHECK);
			Assert.True(doc.idData > 0);

			// A restart: the store is closed and opened again through a new connection.
			LocalStore.CloseDb();
			// The same platform means the same app folder, so the reopened store reads the file
			// written before.
			Config.init(platform, new SQLiteConnection(), null);

			StoreData res = ServerStore.getData(doc.idData);
			Assert.Equal(StoreType.CHECK, res[0].RTYPE);
			// The indexer deserializes the stored data as the requested type.
			Doc back = (Doc)res[0][typeof(Doc)];
			Assert.Equal(doc.idData, res[0].ID);
			Assert.Equal(doc.Name, back.Name);
			Assert.Equal(doc.Sum, back.Sum);
			Assert.Equal(doc.Created, back.Created);
			Assert.Equal(doc.XML, back.XML);
			Assert.Equal(doc.Rows, back.Rows);
			Assert.Null(back.Temp);
		}

		[Fact]
		public void UpdatedObjectKeepsItsDateAndIsFoundByKind()
		{
			Config.init(new TestPlatform(), new SQLiteConnection(), null);
			Doc doc = new Doc { Name = "old" };
			doc.idData = ServerStore.addData(doc, StoreType.CHECK);
			long stored = ServerStore.getData(doc.idData)[0].DateStore;

			// Item carries no date (RDT is DateTime's default); the stored date stays.
			doc.Name = "new";
			Assert.True(ServerStore.updData(doc.Item));

			StoreData res = ServerStore.getData(new List<StoreType> { StoreType.CHECK });
			StoreItem item = res.Single();
			Assert.Equal(stored, item.DateStore);
			Assert.Equal("new", ((Doc)item[typeof(Doc)]).Name);

			// A null first argument deletes by id alone.
			ServerStore.delData(null, doc.idData);
			Assert.True(ServerStore.getData(new List<StoreType> { StoreType.CHECK }).isEmpty);
		}

		[Fact]
		public void DocumentsAndTheirRowsReadBack()
		{
			Config.init(new TestPlatform(), new SQLiteConnection(), null);
			Document doc = new Document { region = StoreType.CHECK, type = 1, date = new DateTime(2024, 5, 6, 15, 0, 0), data = "\"d\"" };
			LocalStore.DocumentSave(doc);
			LocalStore.DocumentRowSave(new DocumentRow { did = doc.id, data = "\"r\"" });

			// Data is kept as JSON text, so "\"d\"" reads back as the string d. DocumentSave fills
			// doc.id, which the row refers to through did. Passing the document's own date as both
			// ends shows that the range includes its bounds.
			Assert.Equal(new[] { "d" }, LocalStore.DocumentGet<string>(null, new List<int> { 1 }, null, doc.date, doc.date));
			Assert.Equal(new[] { "r" }, LocalStore.DocumentRowGet<string>(doc.id));
		}

		[Fact]
		public void InfoPagesAreCachedOncePerIdWithTheNewestDate()
		{
			Config.init(new TestPlatform(), new SQLiteConnection(), null);
			LocalStore.SetInfo(7, "ua", new byte[] { 1 });
			// An older page in another language, stored after the first.
			LocalStore.db.Insert(new Info { id = 7, lang = "EN", RDT = new DateTime(2020, 1, 1), data = new byte[] { 2 } });

			// GetCache maps each id to one date; for id 7 it is the one written by SetInfo, which
			// is later than the EN row's 2020 date.
			Assert.True(LocalStore.GetCache()[7] > new DateTime(2020, 1, 1));
		}

		[Fact]
		public void BankIconOfAnOldHashIsGone()
		{
			Config.init(new TestPlatform(), new SQLiteConnection(), null);
			LocalStore.PutBnkIconWithHash("b", "h1", new byte[] { 1 });
			// Asking by h2 gives null while only the h1 icon exists.
			Assert.Null(LocalStore.GetBnkIconByHash("b", "h2"));
			LocalStore.PutBnkIconWithHash("b", "h2", new byte[] { 2 });

			Assert.Equal(new byte[] { 2 }, LocalStore.GetBnkIconByHash("b", "h2"));
			// Storing under h2 leaves no icon for h1.
			Assert.Null(LocalStore.GetBnkIconByHash("b", "h1"));
		}

		[Fact]
		public void NewLocalIdIsNegativeAndUserChangeAnswers()
		{
			Config.init(new TestPlatform(), new SQLiteConnection(), null);
			// An item with a positive idData is present, yet NewId still returns a negative value.
			LocalStore.Insert(new StoreItem { idData = 100, RTYPE = StoreType.CHECK, DateStore = 1, user = CurentUser.userid, data = "x" });
			Assert.True(LocalStore.NewId() < 0);

			bool? answer = null;
			// The callback must have run with true before ChangeUserId returns, as the assert
			// right after needs.
			LocalStore.ChangeUserId(CurentUser.userid, "other", r => answer = r);
			Assert.True(answer);
		}
	}
}
