/*
 * Reads db.conn.MARC21 on every access and picks the MARC 21 or RUSMARC value by it; RUSMARC is
 * its negation, and TagTitle gives "245a" when true, "200a" when false.
 */
namespace MegaKit
{
    /// <summary>
    /// The MARC format of the current database.
    /// </summary>
    public static class mf
    {
        public static bool MARC21
        {
            get { return db.conn.MARC21; }
        }

        public static bool RUSMARC
        {
            get { return !MARC21; }
        }

        public static string URT(string marc21Value, string rusmarcValue)
        {
            return MARC21 ? marc21Value : rusmarcValue;
        }

        public static string TagTitle
        {
            get { return URT("245a", "200a"); }
        }
    }
}
