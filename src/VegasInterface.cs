/*
 * Loads a native library from a fixed folder under the common application-data directory and binds
 * seven of its exported functions to delegates, which thin public methods then call. A session
 * runs Load, one init call (InitPlugInGetMusic or InitPlugInRoundTrip), any AddMarkerToPlugIn
 * calls, ConnectPlugIn, the launch, GetPathFromPlugIn, DisconnectPlugIn and finally Unload. All
 * exports use the cdecl convention and strings cross as UTF-16. Each wrapper calls its delegate
 * directly, so none may be used after a failed Load.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;  // Required for DLL access functions.
using ScriptPortal.Vegas;
using System.IO;

namespace AddTorbeRioMusic
{
    public class VegasInterface
    {
        /// <summary>
        /// Win32 loader calls that bind the exports at run time from a path worked out in Load.
        /// </summary>
        [DllImport( "kernel32.dll" )]
        public static extern IntPtr LoadLibrary( string dllToLoad );

        [DllImport( "kernel32.dll" )]
        public static extern IntPtr GetProcAddress( IntPtr hModule, string procedureName );

        [DllImport( "kernel32.dll" )]
        public static extern bool FreeLibrary( IntPtr hModule );


        /// <summary>
        /// Module handle from LoadLibrary; zero when loading failed, which Unload checks.
        /// </summary>
        private IntPtr m_pDll;


        /// <summary>
        /// Each delegate type mirrors one export; the attribute makes calls use cdecl, and LPWStr
        /// passes strings as UTF-16.
        /// </summary>
        [UnmanagedFunctionPointer( CallingConvention.Cdecl )]
        private delegate void InitFunc( [MarshalAs( UnmanagedType.LPWStr )] String projectPath,
                                        double length,
                                        double frameRate );
        private InitFunc VegasInterface_Init;


        [UnmanagedFunctionPointer( CallingConvention.Cdecl )]
        private delegate void InitRoundtripFunc( [MarshalAs( UnmanagedType.LPWStr )] String musicPath,
                                                double frameRate );
        private InitRoundtripFunc VegasInterface_InitRoundtrip;


        /// <summary>
        /// The export's return value comes back as a C# long, which AddMarkerToPlugIn passes on
        /// unchanged.
        /// </summary>
        [UnmanagedFunctionPointer( CallingConvention.Cdecl )]
        private delegate long AddMarkerFunc( double position,
                                            [MarshalAs( UnmanagedType.LPWStr )] String name );
        private AddMarkerFunc VegasInterface_AddMarker;


        [UnmanagedFunctionPointer( CallingConvention.Cdecl )]
        private delegate void ProcessingFunc();
        private ProcessingFunc VegasInterface_Connect;


        [UnmanagedFunctionPointer( CallingConvention.Cdecl )]
        private delegate bool BoolFunc();
        private BoolFunc VegasInterface_LaunchSFPApp;


        /// <summary>
        /// CharSet.Unicode makes the StringBuilder a writable UTF-16 buffer that the native side
        /// fills.
        /// </summary>
        [UnmanagedFunctionPointer( CallingConvention.Cdecl, CharSet = CharSet.Unicode )]
        private delegate void GetPathFunc( System.Text.StringBuilder filePath, long BufferLen );
        private GetPathFunc VegasInterface_GetPath;


        /// <summary>
        /// Shares the no-argument void signature with VegasInterface_Connect.
        /// </summary>
        private ProcessingFunc VegasInterface_Disconnect;



        public bool Load( out String errorText )
        {
            bool result = true;

            string dirPath = Environment.GetFolderPath( Environment.SpecialFolder.CommonApplicationData );
            dirPath = Path.Combine(dirPath, "TorbeRio Software Inc");
            dirPath = Path.Combine(dirPath, "Vegas Plugin");
            dirPath = Path.Combine(dirPath, "TorbeRioSonyVegasInterface.dll");

            // A missing file or failed load leaves the handle zero and goes to the else branch,
            // whose message carries the full path.
            m_pDll = LoadLibrary( dirPath );
            if( m_pDll != IntPtr.Zero )
            {
                // A failed lookup sets result false but doesn't stop, so every export is tried
                // before the single error message is set.
                IntPtr pSym = GetProcAddress( m_pDll, "VegasInterface_Init" );
                if( pSym != IntPtr.Zero )
                {
                    VegasInterface_Init = (InitFunc) Marshal.GetDelegateForFunctionPointer( pSym, typeof( InitFunc ) );
                }
                else
                {
                    result = false;
                }
                pSym = GetProcAddress( m_pDll, "VegasInterface_InitRoundtrip" );
                if( pSym != IntPtr.Zero )
                {
                    VegasInterface_InitRoundtrip = (InitRoundtripFunc) Marshal.GetDelegateForFunctionPointer( pSym, typeof( InitRoundtripFunc ) );
                }
                else
                {
                    result = false;
                }
                pSym = GetProcAddress( m_pDll, "VegasInterface_AddMarker" );
                if( pSym != IntPtr.Zero )
                {
                    VegasInterface_AddMarker = (AddMarkerFunc) Marshal.GetDelegateForFunctionPointer( pSym, typeof( AddMarkerFunc ) );
                }
                else
                {
                    result = false;
                }
                pSym = GetProcAddress( m_pDll, "VegasInterface_Connect" );
                if( pSym != IntPtr.Zero )
                {
                    VegasInterface_Connect = (ProcessingFunc) Marshal.GetDelegateForFunctionPointer( pSym, typeof( ProcessingFunc ) );
                }
                else
                {
                    result = false;
                }
                pSym = GetProcAddress( m_pDll, "VegasInterface_LaunchSFPApp" );
                if( pSym != IntPtr.Zero )
                {
                    VegasInterface_LaunchSFPApp = (BoolFunc) Marshal.GetDelegateForFunctionPointer( pSym, typeof( BoolFunc ) );
                }
                else
                {
                    result = false;
                }
                pSym = GetProcAddress( m_pDll, "VegasInterface_GetPath" );
                if( pSym != IntPtr.Zero )
                {
                    VegasInterface_GetPath = (GetPathFunc) Marshal.GetDelegateForFunctionPointer( pSym, typeof( GetPathFunc ) );
                }
                else
                {
                    result = false;
                }
                pSym = GetProcAddress( m_pDll, "VegasInterface_Disconnect" );
                if( pSym != IntPtr.Zero )
                {
                    VegasInterface_Disconnect = (ProcessingFunc) Marshal.GetDelegateForFunctionPointer( pSym, typeof( ProcessingFunc ) );
                }
                else
                {
                    result = false;
                }

                // errorText is assigned on every path, as the out parameter requires; it is empty
                // on success.
                if( ! result )
                {
                    errorText = "Error: Failed to find one or more .dll interface functions.";
                }
                else
                {
                    errorText = "";
                }
            }
            else
            {
                result = false;
                errorText = "Error: Required .dll '" + dirPath + "' failed to load.";
            }

            return result;
        }


        public void Unload()
        {
            // Guarded so Unload after a failed Load doesn't pass a zero handle to FreeLibrary.
            if( m_pDll != IntPtr.Zero )
                FreeLibrary( m_pDll );
        }



        public void InitPlugInGetMusic( Vegas vegas, double length, double frameRate )
        {
            String theProjPath = vegas.Project.FilePath;
            // An unsaved project has no file path, so an empty string is sent instead of null.
            if( theProjPath == null )
                theProjPath = "";

            // length is the music length in seconds; frameRate is never zero because SampleModule
            // substitutes 30.
            VegasInterface_Init( theProjPath, length, frameRate );
        }

        public void InitPlugInRoundTrip( String musicPath, double length, double frameRate )
        {
            VegasInterface_InitRoundtrip( musicPath, frameRate );
        }


        public Int64 AddMarkerToPlugIn( double position, String name )
        {
            return VegasInterface_AddMarker( position, name );
        }


        public void ConnectPlugIn()
        {
            VegasInterface_Connect();
        }


        public bool LaunchSonicfirePro()
        {
            return VegasInterface_LaunchSFPApp();
        }


        public String GetPathFromPlugIn()
        {
            // A 2048-character buffer, with the same capacity passed so the native side knows its
            // limit.
            StringBuilder sb = new StringBuilder( 2048 );
            VegasInterface_GetPath( sb, 2048 );
            // The reply 'Default' is mapped to an empty string, which callers treat as no new
            // music.
            if( sb.ToString() == "Default" )
                sb.Length = 0;

            return sb.ToString();
        }


        public void DisconnectPlugIn()
        {
            VegasInterface_Disconnect();
        }

    }
}
