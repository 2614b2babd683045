/*
 * Reads a binary licence key file and turns it into a readable report. getLicKeyInfoText checks
 * that the file exists, then calls readLickey, which parses one fixed-layout record into a
 * umclKey. While parsing, readLickey turns the two stored times into local DateTime values through
 * ConvertTime. The report then lists the version, the client counts, one line per feature bit set
 * in count, and the expiry state.
 */
using System;
using System.Text;
using Solbetec.Data;
using System.IO;
using System.Windows.Forms;

namespace Solbetec
{
	/// <summary>Network License.</summary>
	public sealed class LicKey
	{
        #region Constants
        /// <summary>
        /// Added to each raw stored time before it is read as seconds from ConvertTime's origin, so
        /// stored times count from a later base.
        /// </summary>
        const int TIME_DELTA = 969558451;

        /// <summary>
        /// Single-bit feature flags tested against umclKey.count; for example, count 0x0203 yields
        /// the PKI, LDAP and SYNCPROXY lines.
        /// </summary>
        const int SW_PKI = 0x00000001;
		const int SW_LDAP = 0x00000002;
		const int SW_SSO = 0x00000004;
		const int SW_04 = 0x00000008;
        const int SW_USER_EXIT = 0x00000010;
        const int SW_06 = 0x00000020;
        const int SW_07 = 0x00000040;
        const int SW_08 = 0x00000080;
        const int SW_09 = 0x00000100;
        const int SW_SYNC_PROXY = 0x00000200;
        const int SW_SYNC_AGENT = 0x00000400;
        const int SW_LDR = 0x00000800;
        const int SW_CSG = 0x00001000;
        const int SW_14 = 0x00002000;
        const int SW_15 = 0x00004000;
        const int SW_16 = 0x00008000;
		#endregion
		#region Factory
		/// <summary>
		/// Private constructor, so no instance is ever created; every member is static or nested.
		/// </summary>
		private LicKey()
		{
        }
        #endregion
        #region Methods
        /// <summary>
        /// The existence check comes first because readLickey opens the file with FileMode.Open,
        /// which throws when the file is missing.
        /// </summary>
        public static string getLicKeyInfoText(string licFileName)
        {
            if (File.Exists(licFileName))
            {
                umclKey key = readLickey(licFileName);

                StringBuilder sb = new StringBuilder();
                sb.AppendLine("==========================================");
                sb.AppendLine("KEY Granted: " + key.t_create);
                sb.AppendLine();
                sb.AppendLine(key.customer);
                sb.AppendLine("------------------------------------------");
                sb.AppendLine("Version: " + key.version.ToString());

                // For version 601, clients packs two counts: the low 24 bits are client seats and
                // the high 8 bits are LDAP servers, with all ones in a field meaning unlimited;
                // for example, 0x03000010 gives 16 clients and 3 LDAP servers.
                if (key.version == 601)
                {
                    if ((key.clients & 0x00FFFFFF) == 0x00FFFFFF)
                        sb.AppendLine("Clients: <UNLIMITED>");
                    else
                        sb.AppendLine("Clients: " + (key.clients & 0x00FFFFFF));

                    int clientsLDAP = 0;
                    // Masking with the uint literal promotes the expression to long, so even a
                    // negative clients value yields 0 to 255 after the shift; -1 gives 0xFF, which
                    // reads as unlimited.
                    clientsLDAP = (int)((key.clients & 0xFF000000) >> 24);
                    if (clientsLDAP == 0xFF)
                        sb.AppendLine("LDAP Server: <UNLIMITED>");
                    else
                        sb.AppendLine("LDAP Server: " + clientsLDAP);
                }
                else
                    sb.AppendLine("Clients: " + (key.clients == -1 ? "<UNLIMITED>" : key.clients.ToString()));


                sb.AppendLine("------------------------------------------");

                if ((key.count & SW_PKI) > 0)
                    sb.AppendLine("PKI Support");

                if ((key.count & SW_LDAP) > 0)
                    sb.AppendLine("LDAP Support");

                if ((key.count & SW_SSO) > 0)
                    sb.AppendLine("SSO Support");

                if ((key.count & SW_SYNC_PROXY) > 0)
                    sb.AppendLine("SYNCPROXY Support");

                if ((key.count & SW_LDR) > 0)
                    sb.AppendLine("LDAP Directory Replicator");

                if ((key.count & SW_CSG) > 0)
                    sb.AppendLine("Client Security Guard");

                if ((key.count & SW_USER_EXIT) > 0)
                    sb.AppendLine("User Exit");

                sb.AppendLine("------------------------------------------");
                // An expiry at or before the local DateTime.Now prints KEY EXPIRED!, a future
                // expiry past the year threshold prints unlimited, and anything else prints the
                // date.
                sb.AppendLine("Expiration: " + (key.t_expired > DateTime.Now ? (key.t_expired.Year > 2025 ? "<UNLIMITED>" : key.t_expired.ToString()) : "KEY EXPIRED!"));
                sb.AppendLine("==========================================");
                return sb.ToString();
            }
            else
                return "Licence Key not found!";
        }

        /// <summary>
        /// Reads the record in file order: 192 bytes of name, version, count, 160 bytes, two times,
        /// a checksum, clients and two more checksums, which is 384 bytes in all.
        /// </summary>
        public static umclKey readLickey(string licFileName)
        {
            FileStream fsReadLickeyFile = File.Open(licFileName, FileMode.Open);
            BinaryReader lickeyReader = new BinaryReader(fsReadLickeyFile);

            umclKey key = new umclKey();
            key.customer = "";
            // Bytes are decoded with the system default code page, and the name stops at the first
            // NUL; for example, "Abc\0\0" gives "Abc".
            char[] charArrayNew = System.Text.Encoding.Default.GetString(lickeyReader.ReadBytes(192)).ToCharArray();
            foreach (char c in charArrayNew)
            {
                if (c == '\0')
                    break;
                key.customer += c;
            }

            key.version = lickeyReader.ReadInt32();
            key.count = lickeyReader.ReadInt32();
            // Unlike customer, this field keeps all 160 decoded characters, including any NUL
            // padding.
            key.customer_c = System.Text.Encoding.Default.GetString(lickeyReader.ReadBytes(160));
            // Each time is read unsigned, cast to int, and then shifted by TIME_DELTA before
            // conversion.
            key.t_create = ConvertTime.ToDateTime((int)lickeyReader.ReadUInt32() + TIME_DELTA);
            key.t_expired = ConvertTime.ToDateTime((int)lickeyReader.ReadUInt32() + TIME_DELTA);
            key.checksum_customer = lickeyReader.ReadUInt32();
            key.clients = lickeyReader.ReadInt32();
            key.checksum_time = lickeyReader.ReadUInt32();
            key.checksum_delta = lickeyReader.ReadUInt32();

            fsReadLickeyFile.Close();

            return key;
        }
        #endregion

        #region ConvertTime
        public sealed class ConvertTime
        {
            private ConvertTime() { }

            public static DateTime ToDateTime(int time_t)
            {
                // One second is 10,000,000 ticks of 100 ns, so time_t 3600 gives origin plus one
                // hour; a result that falls in daylight saving time also gets that year's daylight
                // delta.
                DateTime t = origin + new TimeSpan((long)time_t * 10000000);
                if (TimeZone.CurrentTimeZone.IsDaylightSavingTime(t))
                {
                    System.Globalization.DaylightTime dt = TimeZone.CurrentTimeZone.GetDaylightChanges(t.Year);
                    t += dt.Delta;
                }
                return t;
            }

            /// <summary>
            /// Undoes ToDateTime by taking off the daylight delta during daylight saving time, then
            /// counting whole seconds since origin and dropping any fraction.
            /// </summary>
            public static int To_time_t(DateTime time)
            {
                System.Globalization.DaylightTime dt;
                DateTime t = time;
                if (TimeZone.CurrentTimeZone.IsDaylightSavingTime(t))
                {
                    dt = TimeZone.CurrentTimeZone.GetDaylightChanges(t.Year);
                    t -= dt.Delta;
                }
                TimeSpan ts = (t - origin);
                return (int)(ts.Ticks / 10000000L);
            }

            /// <summary>1970-01-01T00:00:00Z - C, C++</summary>
            static private DateTime origin = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1, 0, 0, 0)); 
        }
        #endregion

        /// <summary>
        /// Holds the parsed record with its fields in file order; both times are already local
        /// DateTime values.
        /// </summary>
        public class umclKey
        {
            public string customer;
            public int version;
            public int count;
            public string customer_c;
            public DateTime t_create;
            public DateTime t_expired;
            public uint checksum_customer;
            public int clients;
            public uint checksum_time;
            public uint checksum_delta;
        }
	}
}
