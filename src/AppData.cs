/*
 * Holds process-wide application state. The constructor points the static callbacks on tt and db
 * at this class's handlers and creates the shared connection that GetDbConn returns. Run runs
 * every registered AppDataBase, and the path helpers build sql and xml locations under Path.
 * GetProp and SetProp keep settings in PROP rows keyed by staff and name. The instance is shared
 * through the AppDomain's "AppData" slot.
 */
using MegaKit;
using System;
using System.Collections.Generic;
using System.Text;

namespace MegaServ
{
    public class AppData
	{

		/// <summary>
		/// Static, so each constructor call replaces it; GetDbConn returns null until an AppData
		/// has been constructed.
		/// </summary>
		public static db conn;

		public AppData()
		{
			tt.ErrOut = new tt.ErrMsgFunc(tt.ErrOutConsole);
			conn = new db();
			db.GetDbConn = new db.GetDbFunc(GetDbConn);
			tt.GetProp = new tt.MPPropFunc(GetProp);

			adb = new List<AppDataBase>();

		}

		public static db GetDbConn()
		{
			return conn;
		}

		public List<AppDataBase> adb { get; set; }

		public string Path { get; set; }

		public string XmlPath
		{
			get
			{
				string ss = db.conn.MARC21 ? "marc21" : "rusmarc";
				return System.IO.Path.Combine(Path, "xml", ss);
			}
		}

		public bool Run()
		{
			bool b = false;
			foreach (AppDataBase adbb in adb)
			{
				// Unlike ||, |= does not short-circuit, so every item runs; the result is true if
				// any returned true, and false for an empty list.
				b |= adbb.Run();
			}
			return b;
		}

		public static void Logout(string msg)
		{
			string s = string.Format("{0} : {1}", DateTime.Now.ToLongTimeString(), msg);
			if (s.Length > 500)
				s = s.Substring(0, 500) + "...";
			Console.WriteLine(s);
		}

		public static void Err(string msg, string context)
		{
			string fCont = string.Format("{0} {1}", DateTime.Now.ToLongTimeString(), context);
			string fMsg = string.Format("     {0}", msg);
			// Only the message line is cut to 500 characters plus "..."; the context line prints
			// whole.
			if (fMsg.Length > 500)
				fMsg = fMsg.Substring(0, 500) + "...";
			Console.WriteLine(fCont);
			Console.WriteLine(fMsg);
		}

		public static void FileNotFound(string fname)
		{
			AppData.Err("File not found!", fname);
		}

		public string GetSqlPath(string fname)
		{
			return string.Format("{0}\\sql\\{1}", Path, fname);
		}

		public string GetXmlPath(string fname)
		{
			string s = db.conn.MARC21 ? "marc21" : "rusmarc";
			// Placeholder {2} comes before {1}: Path "C:\app", fname "a.xml" and MARC21 false give
			// "C:\app\xml\rusmarc\a.xml".
			return string.Format("{0}\\xml\\{2}\\{1}", Path, fname, s);
		}

		public static string MegaServVersion { get; set; } = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();

		public static string GetProp(string name, string dVal = "", int staffId = 0)
		{
			// Sorting STAFF_ID descending over IN(staffId,0) prefers the staff's own row and
			// otherwise falls back to the staff-0 row.
			string s = string.Format("SELECT TOP 1 VAL FROM PROP WHERE NAME = {0} AND STAFF_ID IN({1},0) ORDER BY STAFF_ID DESC", 
																	tt.ToSql(name, true, true), staffId);
			string x = db.conn.GetString(s);
			if (string.IsNullOrEmpty(x))
			{
				x = dVal;
			}
			return x;
		}

		public static void SetProp(string name, object obj, int staffId = 0)
		{
			if (obj == null)
				return;
			Type typ = obj.GetType();
			string val = "";
			// DateTime values are stored as their OLE Automation number.
			if (typ.Name == "DateTime")
				val = ((DateTime)obj).ToOADate().ToString();
			else
				val = obj.ToString();

			string s = string.Format("SELECT id FROM PROP WHERE STAFF_ID={0} AND NAME={1}", staffId, tt.ToSql(name, true, true));
			// Insert the first value for this staff and name, and update the existing row
			// afterwards.
			if (db.conn.IsEmpty(s))
			{
				s = string.Format("INSERT INTO PROP(STAFF_ID, NAME, VAL) VALUES({0},{1},{2})", staffId, tt.ToSql(name, true, true), tt.ToSql(val, true, true));
			}
			else
			{
				s = string.Format("UPDATE PROP SET VAL={2} WHERE STAFF_ID={0} AND NAME={1}", staffId, tt.ToSql(name, true, true), tt.ToSql(val, true, true));
			}
			db.conn.Exec(s);
		}

		public static AppData App
		{
			get
			{
				return (AppData)AppDomain.CurrentDomain.GetData("AppData");
			}
			set
			{
				AppDomain.CurrentDomain.SetData("AppData", value);
			}
		}

	}
}
