/*
 * Reads hardware and network details of the local Windows machine through WMI and DNS, and derives
 * stable hexadecimal IDs from MD5 hashes of those details. It also encrypts strings and integers
 * with TripleDES and stores them under registry subkeys. Each nested class fills its static fields
 * lazily on the first property read. The processor hash supplies the default cipher key and IV, so
 * all registry data written through the default Codec overloads can only be read back on a machine
 * whose processor name and ProcessorId produce the same hash.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Security.Cryptography;
using System.Management;
using Microsoft.Win32;

namespace Sytetro.CALDERIX.Device
{
    public static class LocalMachine
    {
        /// <summary>
        /// Appends two uppercase hex digits per byte, so a 16-byte MD5 hash becomes a 32-character
        /// string, and an empty array gives an empty string.
        /// </summary>
        public static string HexString( byte[] data )
        {
            StringBuilder sb = new StringBuilder();
            foreach ( byte b in data )
            {
                sb.Append( b.ToString( "X2" ) );
            }

            return sb.ToString();
        }

        /// <summary>
        /// Caches the first Win32_BaseBoard instance that WMI returns, with an ID derived from its
        /// product name and serial number.
        /// </summary>
        public static class Baseboard
        {
            private static bool m_initialized = false;

            private static string m_id;

            private static string m_serialNumber;

            private static string m_productName;

            private static string m_manufacturer;

            /// <summary>
            /// Every getter checks m_initialized first, so the WMI query runs on the first read; if
            /// no instance was found, the flag stays false, every later read queries WMI again, and
            /// the getters return null.
            /// </summary>
            public static string ID
            {
                get
                {
                    if ( !m_initialized ) initBaseboardEnv();
                    return m_id;
                }
            }

            public static string SerialNumber
            {
                get
                {
                    if ( !m_initialized ) initBaseboardEnv();
                    return m_serialNumber;
                }
            }

            public static string ProductName
            {
                get
                {
                    if ( !m_initialized ) initBaseboardEnv();
                    return m_productName;
                }
            }

            public static string Manufacturer
            {
                get
                {
                    if ( !m_initialized ) initBaseboardEnv();
                    return m_manufacturer;
                }
            }

            private static void initBaseboardEnv()
            {
                using ( ManagementClass mc = new ManagementClass( "Win32_BaseBoard" ) )
                {
                    // Only the first instance is used; the break after setting the flag stops the
                    // loop.
                    foreach ( ManagementObject mo in mc.GetInstances() ) {
                        m_serialNumber = mo.Properties["SerialNumber"].Value.ToString();
                        m_productName = mo.Properties["Product"].Value.ToString();
                        m_manufacturer = mo.Properties["Manufacturer"].Value.ToString();

                        // Hashing product name followed by serial number yields 16 bytes, so m_id
                        // is always 32 hex characters once a board is found.
                        var md5 = new MD5CryptoServiceProvider();
                        var bytes = md5.ComputeHash( Encoding.UTF8.GetBytes( m_productName + m_serialNumber) );
                        m_id = HexString( bytes );

                        m_initialized = true;
                        break;
                    }
                }
            }
        }
        
        /// <summary>
        /// TripleDES helpers whose default overloads take their key and IV from Processor, and
        /// whose string forms carry ciphertext as Base64.
        /// </summary>
        public static class Codec
        {
            /// <summary>
            /// With the default TripleDES settings (CBC, PKCS7 padding) the output is padded to a
            /// multiple of 8 bytes. For example, 4 input bytes give 8 bytes of ciphertext, and 8
            /// input bytes give 16.
            /// </summary>
            public static byte[] Encode( byte[] data, int offset, int length, byte[] key, byte[] iv )
            {
                var tdes = TripleDES.Create();
                tdes.Key = key;
                tdes.IV = iv;

                var de = tdes.CreateEncryptor();
                var ms = new MemoryStream();
                var cs = new CryptoStream( ms, de, CryptoStreamMode.Write );
                cs.Write( data, offset, length );
                // Closing the CryptoStream flushes the final padded block into the MemoryStream;
                // reading ms before this would miss that block. ToArray still works after the
                // stream is closed.
                cs.Close();

                return ms.ToArray();
            }

            /// <summary>
            /// Mirrors Encode with a decryptor; a wrong key or damaged data normally surfaces as an
            /// exception when the final block is flushed on Close.
            /// </summary>
            public static byte[] Decode( byte[] data, int offset, int length, byte[] key, byte[] iv )
            {
                var tdes = TripleDES.Create();
                tdes.Key = key;
                tdes.IV = iv;

                var de = tdes.CreateDecryptor();
                var ms = new MemoryStream();
                var cs = new CryptoStream( ms, de, CryptoStreamMode.Write );
                cs.Write( data, offset, length );
                cs.Close();

                return ms.ToArray();
            }

            /// <summary>
            /// Uses the 16-byte key and 8-byte IV from Processor, which triggers the processor WMI
            /// query on first use.
            /// </summary>
            public static byte[] Encode( byte[] data, int offset, int length )
            {
                return Encode( data, offset, length, Processor.Key, Processor.IV );
            }

            public static byte[] Decode( byte[] data, int offset, int length )
            {
                return Decode( data, offset, length, Processor.Key, Processor.IV );
            }

            /// <summary>
            /// UTF-8 bytes are encrypted with the processor key and returned as Base64; a null text
            /// throws from GetBytes.
            /// </summary>
            public static string EncodeString( string text )
            {
                var data = Encoding.UTF8.GetBytes( text );
                var edata = Encode( data, 0, data.Length );
                return Convert.ToBase64String( edata );
            }

            /// <summary>
            /// Null or empty input is returned unchanged, so an empty registry value reads as empty
            /// rather than null.
            /// </summary>
            public static string DecodeString( string text )
            {
                if ( string.IsNullOrEmpty( text ) )
                {
                    return text;
                }

                try
                {
                    var edata = Convert.FromBase64String( text );
                    var data = Decode( edata, 0, edata.Length );
                    return Encoding.UTF8.GetString( data );
                }
                catch ( Exception )
                {
                    // Invalid Base64, wrong padding, or data encrypted with another key all end
                    // here, so callers see null for any undecodable input.
                    return null;
                }
            }

            /// <summary>
            /// Derives a password-based key instead of the processor key. The first 8 bytes of
            /// MD5("@" + password) and the first 8 bytes of MD5(password + "@") are joined into a
            /// 16-byte key, and the IV is the first 8 bytes of the second hash.
            /// </summary>
            public static string EncodeStringEx( string text, string password )
            {
                var md5 = new MD5CryptoServiceProvider();
                var key1 = md5.ComputeHash( Encoding.UTF8.GetBytes( "@" + password ) );
                var key2 = md5.ComputeHash( Encoding.UTF8.GetBytes( password + "@" ) );
                // Decoding requires exactly the same derivation; changing the order of the two
                // halves or the "@" placement makes every stored value unreadable.
                var key = new byte[16];
                Array.Copy( key1, 0, key, 0, 8 );
                Array.Copy( key2, 0, key, 8, 8 );

                var data = Encoding.UTF8.GetBytes( text );
                var edata = Encode( data, 0, data.Length, key, key2.Take( 8 ).ToArray() );

                return Convert.ToBase64String( edata );
            }

            /// <summary>
            /// Same null, empty and failure rules as DecodeString, with the key derived from
            /// password as in EncodeStringEx.
            /// </summary>
            public static string DecodeStringEx( string text, string password )
            {
                if ( string.IsNullOrEmpty( text ) )
                {
                    return text;
                }

                try
                {
                    var md5 = new MD5CryptoServiceProvider();
                    var key1 = md5.ComputeHash( Encoding.UTF8.GetBytes( "@" + password ) );
                    var key2 = md5.ComputeHash( Encoding.UTF8.GetBytes( password + "@" ) );
                    var key = new byte[16];
                    Array.Copy( key1, 0, key, 0, 8 );
                    Array.Copy( key2, 0, key, 8, 8 );

                    var edata = Convert.FromBase64String( text );
                    var data = Decode( edata, 0, edata.Length, key, key2.Take( 8 ).ToArray() );

                    return Encoding.UTF8.GetString( data );
                }
                catch ( Exception )
                {
                    return null;
                }
            }
        }
        
        /// <summary>
        /// Supplies a random per-machine ID that is kept encrypted under a fixed subkey of
        /// HKEY_LOCAL_MACHINE.
        /// </summary>
        public static class CurrentSystem
        {
            private static bool m_initialized = false;

            private static string m_id;

            public static string ID
            {
                get
                {
                    if ( !m_initialized ) initCurrentSystemEnv();
                    return m_id;
                }
            }

            /// <summary>
            /// CreateSubKey opens the subkey, creating it if it is missing. A missing value reads
            /// as "", which DecodeString returns unchanged.
            /// </summary>
            private static void initCurrentSystemEnv()
            {
                var regKey = Registry.LocalMachine.CreateSubKey( @"Software\Sytetro\CALLANO", RegistryKeyPermissionCheck.ReadSubTree );
                var id = Codec.DecodeString( regKey.GetValue( "SYSTEMID", "" ).ToString() );
                regKey.Close();

                // An empty or undecodable value (null, for example after a processor change alters
                // the key) leads to a fresh ID being generated and the old value overwritten.
                if ( string.IsNullOrEmpty( id ) )
                {
                    // A GUID has 16 bytes, so the new ID is 32 uppercase hex characters, the same
                    // length as the hash-based IDs.
                    id = LocalMachine.HexString( Guid.NewGuid().ToByteArray() );

                    var regKeyX = Registry.LocalMachine.CreateSubKey( @"Software\Sytetro\CALLANO", RegistryKeyPermissionCheck.ReadWriteSubTree );
                    regKeyX.SetValue( "SYSTEMID", Codec.EncodeString( id ) );
                    regKeyX.Close();
                }

                m_id = id;
            }
        }

        /// <summary>
        /// Collects the host's DNS addresses and the MAC addresses of physical-looking network
        /// adapters.
        /// </summary>
        public static class Network
        {
            private static bool m_initialized = false;

            private static IPAddress[] m_hostAddresses = null;

            private static string[] m_macs = null;

            public static string HostAddressV4
            {
                get
                {
                    if ( !m_initialized ) initNetworkEnv();

                    foreach ( var address in m_hostAddresses )
                    {
                        if ( address.AddressFamily == AddressFamily.InterNetwork )
                        {
                            return address.ToString();
                        }
                    }

                    return "127.0.0.1";
                }
            }

            public static IPAddress[] HostAddresses
            {
                get
                {
                    if ( !m_initialized ) initNetworkEnv();
                    return m_hostAddresses;
                }
            }

            public static string[] MACs
            {
                get
                {
                    if ( !m_initialized ) initNetworkEnv();
                    return m_macs;
                }
            }

            /// <summary>
            /// If DNS resolution or the WMI query throws, m_initialized stays false and the next
            /// property read retries.
            /// </summary>
            private static void initNetworkEnv()
            {
                var hostName = Dns.GetHostName();
                var hostEntry = Dns.GetHostEntry( hostName );
                m_hostAddresses = hostEntry.AddressList;

                var macList = new List<string>();
                // The filter excludes adapters whose manufacturer is 'Microsoft' and those whose
                // PNPDeviceID begins with ROOT\. The C# literal yields a doubled backslash, which
                // is the WQL escape for one backslash.
                using ( var mc = new ManagementObjectSearcher( "SELECT * FROM Win32_NetworkAdapter WHERE "
                    + " Manufacturer != 'Microsoft' AND NOT PNPDeviceID LIKE 'ROOT\\\\%'" ).Get() )
                {
                    foreach ( ManagementObject mo in mc )
                    {
                        // Adapters without a MAC address report null here and are skipped.
                        var mac = mo["MACAddress"];
                        if ( mac != null )
                        {
                            macList.Add( mac.ToString() );
                        }
                    }
                }

                // Sorting gives the same array order regardless of the order in which WMI
                // enumerates adapters.
                macList.Sort();
                m_macs = macList.ToArray();

                m_initialized = true;
            }
        }

        /// <summary>
        /// Caches the first Win32_Processor instance and derives from it the ID plus the key and IV
        /// that Codec uses by default.
        /// </summary>
        public static class Processor
        {
            /// <summary>
            /// Pointer size reflects the running process, so a 32-bit process on a 64-bit OS sees
            /// false. This public static field can be reassigned.
            /// </summary>
            public static bool Is64Bit = ( IntPtr.Size == 8 );

            private static bool m_initialized = false;

            private static string m_id = "";

            private static byte[] m_key = null;

            private static byte[] m_iv = null;

            private static string m_serialNumber = "";

            private static string m_productName = "";

            private static string m_manufacturer = "";

            private static int m_numberOfProcessors = 0;

            private static int m_maxClock = 0;

            public static string ID
            {
                get
                {
                    if ( !m_initialized ) initProcessorEnv();
                    return m_id;
                }
            }

            public static byte[] Key
            {
                get
                {
                    if ( !m_initialized ) initProcessorEnv();
                    return m_key;
                }
            }

            public static byte[] IV
            {
                get
                {
                    if ( !m_initialized ) initProcessorEnv();
                    return m_iv;
                }
            }

            public static string ProductName
            {
                get
                {
                    if ( !m_initialized ) initProcessorEnv();
                    return m_productName;
                }
            }

            public static string Manufacturer
            {
                get
                {
                    if ( !m_initialized ) initProcessorEnv();
                    return m_manufacturer;
                }
            }

            public static string SerialNumber
            {
                get
                {
                    if ( !m_initialized ) initProcessorEnv();
                    return m_serialNumber;
                }
            }

            public static int NumberOfProcessors
            {
                get
                {
                    if ( !m_initialized ) initProcessorEnv();
                    return m_numberOfProcessors;
                }
            }

            public static int MaxClock
            {
                get
                {
                    if ( !m_initialized ) initProcessorEnv();
                    return m_maxClock;
                }
            }

            /// <summary>
            /// Reading any property returns the stored values; if WMI returns no processor, Key and
            /// IV stay null and Codec calls using them fail.
            /// </summary>
            private static void initProcessorEnv()
            {
                using ( ManagementClass mc = new ManagementClass( "Win32_Processor" ) )
                {
                    foreach ( ManagementObject mo in mc.GetInstances() ) {
                        m_serialNumber = mo.Properties["ProcessorId"].Value.ToString();
                        m_productName = mo.Properties["Name"].Value.ToString().Trim();
                        m_manufacturer = mo.Properties["Manufacturer"].Value.ToString().Trim();
                        // NumberOfLogicalProcessors and MaxClockSpeed are parsed from their string
                        // form; a missing value throws out of the getter before m_initialized is
                        // set.
                        m_numberOfProcessors = int.Parse( mo.Properties["NumberOfLogicalProcessors"].Value.ToString() );
                        m_maxClock = int.Parse( mo.Properties["MaxClockSpeed"].Value.ToString() );

                        var md5 = new MD5CryptoServiceProvider();
                        var bytes = md5.ComputeHash( Encoding.UTF8.GetBytes( m_productName + m_serialNumber ) );
                        m_id = HexString( bytes );

                        // The key takes all 16 hash bytes, and the IV takes bytes 8 to 15. With
                        // hash bytes h0 to h15, the key is h0 to h15 and the IV is h8 to h15.
                        m_key = new byte[16];
                        m_iv = new byte[8];
                        Array.Copy( bytes, 0, m_key, 0, 16 );
                        Array.Copy( bytes, 8, m_iv, 0, 8 );

                        m_initialized = true;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Describes the first fixed disk and provides encrypted per-user key-value storage in the
        /// registry.
        /// </summary>
        public static class Storage
        {
            private static bool m_initialized = false;

            private static string m_id = "";

            private static byte[] m_key = null;

            private static byte[] m_iv = null;

            private static string m_serialNumber = "";

            private static string m_model = "";

            private static Int64 m_size = 0L;

            public static string ID
            {
                get
                {
                    if ( !m_initialized ) initStorageEnv();
                    return m_id;
                }
            }

            public static string SerialNumber
            {
                get
                {
                    if ( !m_initialized ) initStorageEnv();
                    return m_serialNumber;
                }
            }

            public static string Model
            {
                get
                {
                    if ( !m_initialized ) initStorageEnv();
                    return m_model;
                }
            }

            public static Int64 Size
            {
                get
                {
                    if ( !m_initialized ) initStorageEnv();
                    return m_size;
                }
            }

            private static void initStorageEnv()
            {
                using ( ManagementClass mc = new ManagementClass( "Win32_DiskDrive" ) )
                {
                    // Drives with no MediaType, or with one not starting with "Fixed", are
                    // skipped, so removable media never supply the ID.
                    foreach ( ManagementObject mo in mc.GetInstances() ) {
                        var mediaType = mo.Properties["MediaType"].Value;
                        if ( mediaType == null ) continue;

                        var mediaTypeText = mediaType.ToString();
                        if ( !mediaTypeText.StartsWith( "Fixed" ) ) continue;

                        try
                        {
                            // A null SerialNumber throws on ToString, and the catch then
                            // substitutes the processor's ProcessorId so the hash input still has
                            // a serial part.
                            m_serialNumber = mo.Properties["SerialNumber"].Value.ToString();
                        }
                        catch ( Exception )
                        {
                            m_serialNumber = LocalMachine.Processor.SerialNumber;
                        }

                        m_model = mo.Properties["Model"].Value.ToString();
                        // Size is converted from the WMI value to a 64-bit byte count.
                        m_size = Convert.ToInt64( mo.Properties["Size"].Value );

                        var md5 = new MD5CryptoServiceProvider();
                        var bytes = md5.ComputeHash( Encoding.UTF8.GetBytes( m_model + m_serialNumber ) );
                        m_id = HexString( bytes );

                        // Key and IV are cut from the disk hash the same way Processor does it:
                        // bytes 0 to 15 and bytes 8 to 15.
                        m_key = new byte[16];
                        m_iv = new byte[8];
                        Array.Copy( bytes, 0, m_key, 0, 16 );
                        Array.Copy( bytes, 8, m_iv, 0, 8 );

                        m_initialized = true;
                        break;
                    }
                }
            }

            /// <summary>
            /// Values are encrypted with the processor key under a fixed subkey of
            /// HKEY_CURRENT_USER. Deleting first with throwOnMissingValue false removes any value
            /// of another registry type before the string is written.
            /// </summary>
            public static void PutString( string key, string value )
            {
                var regKey = Registry.CurrentUser.CreateSubKey( @"Software\Sytetro\CALLANO\Storage", RegistryKeyPermissionCheck.ReadWriteSubTree );
                regKey.DeleteValue( key, false );
                regKey.SetValue( key, Codec.EncodeString( value ) );
                regKey.Close();
            }

            /// <summary>
            /// Returns defaultValue when the subkey or the value is missing. A value that exists
            /// but cannot be decoded yields null, not defaultValue.
            /// </summary>
            public static string GetString( string key, string defaultValue )
            {
                var regKey = Registry.CurrentUser.OpenSubKey( @"Software\Sytetro\CALLANO\Storage" );
                if ( regKey != null )
                {
                    // GetValue is called twice, once to test for presence and once to read the
                    // value.
                    var sValue = regKey.GetValue( key ) == null ? defaultValue : Codec.DecodeString( Convert.ToString( regKey.GetValue( key ) ) );
                    regKey.Close();
                    return sValue;
                }
                else
                {
                    return defaultValue;
                }
            }

            /// <summary>
            /// The int becomes 4 bytes in platform byte order, encrypts to 8 bytes, and is stored
            /// as a 12-character Base64 string.
            /// </summary>
            public static void PutInteger( string key, int value )
            {
                var regKey = Registry.CurrentUser.CreateSubKey( @"Software\Sytetro\CALLANO\Storage", RegistryKeyPermissionCheck.ReadWriteSubTree );
                regKey.DeleteValue( key, false );

                var intData = BitConverter.GetBytes( value );
                var encData = Codec.Encode( intData, 0, intData.Length );
                regKey.SetValue( key, Convert.ToBase64String( encData ) );
                regKey.Close();
            }

            /// <summary>
            /// Any failure, whether a missing value, bad Base64, a wrong key or too few decrypted
            /// bytes, is caught and turned into defaultValue. The key is closed on both paths.
            /// </summary>
            public static int GetInteger( string key, int defaultValue )
            {
                var regKey = Registry.CurrentUser.OpenSubKey( @"Software\Sytetro\CALLANO\Storage" );
                if( regKey != null )
                {
                    try
                    {
                        // A missing value converts to "", which gives an empty array; decryption
                        // or ToInt32 then throws, so the catch returns the default.
                        var encValue = Convert.FromBase64String( Convert.ToString( regKey.GetValue( key ) ) );
                        var data = Codec.Decode( encValue, 0, encValue.Length );
                        var value = BitConverter.ToInt32( data, 0 );
                        regKey.Close();
                        return value;
                    }
                    catch ( Exception )
                    {
                        regKey.Close();
                        return defaultValue;
                    }
                }
                else
                {
                    return defaultValue;
                }
            }
        }
    }
}
