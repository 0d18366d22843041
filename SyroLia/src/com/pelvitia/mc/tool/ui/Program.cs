using System;
using System.Reflection;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;
using Microsoft.Win32;
using Codeplex.Data;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Security.Principal;

/*******************************************************************

　SyroLia.exe メインルーチン

【機能一覧】

○ソフトの実装機能
	・ネットワーク接続構成チェック
	・ネットワーク接続構成チェック結果表示

使用API
	無し

　	--------------------------------------------------------------
　	改訂番号　日　　　付　　変更場所　　　　　　変却　　　　　　
　	--------------------------------------------------------------
　	1.0.0.0  2014/11/01　　　　　　　　　　　　 新規作成
	--------------------------------------------------------------
	1.1.0.0  2014/11/05　WOR判定構成見直し
	--------------------------------------------------------------
	1.1.0.1  2014/11/05	詳細表示の<~(Log)>を、<~(詳細)>にします。（HTML用）
	--------------------------------------------------------------
	1.2.0.0  2014/11/16	SYSANOCheckToolライブラリの仕組みを使って実装する
	--------------------------------------------------------------
	1.3.0.0  2014/11/30	可変チェック項目対応

******************************************/

namespace com.pelvitia.mc.tool.ui
{
    /// <summary>
    /// メインプログラムクラス
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// ロギング処理
        /// </summary>
        public delegate bool Logger( string format, params object[] args );

        /// <summary>
        /// ロギング処理
        /// </summary>
        public static Program.Logger Log { get; set; } = new Program.Logger( ( string format, object[] arg ) =>
        {
            com.pelvitia.mc.tool.core.LogManager.Log( String.Format( format, arg ) );
            return true;
        } );

        /// <summary>
        /// エントリポイント
        /// </summary>
        /// <param name="args">引数</param>
        [STAThread]
		private static void Main( string[] args )
		{
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault( false );

            ReadCheatSheet();

            SyroLia form = new SyroLia();
            NetworkCheck nc = new NetworkCheck();
            NetworkCheckResult ncr = new NetworkCheckResult();
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                Log( "================================================================" );
                Log( "======== {0} {1}", asm.FullName, String.Join( " ", args ) );

                //==========================================
                //コンフィグファイル設定取得
                //==========================================
                Bitmap[] bitmap =
                {
                    new Bitmap( asm.GetManifestResourceStream( "SyroLia.resources.001.png" ) ),
                    new Bitmap( asm.GetManifestResourceStream( "SyroLia.resources.002.png" ) ),
                    new Bitmap( asm.GetManifestResourceStream( "SyroLia.resources.003.png" ) ),
                };
                Bitmap[] icon =
                {
                    new Bitmap( asm.GetManifestResourceStream( "SyroLia.resources.result_success.png" ) ),
                    new Bitmap( asm.GetManifestResourceStream( "SyroLia.resources.result_failure.png" ) ),
                };
                AllowFirewall();
                dynamic config;
                if ( !ReadConfiguration( out config ) )
                {
                    throw new FatalSystemException( FatalSystemError.CANNOT_READ_CONGIGURATION );
                }
                nc.Initialize( config );

                //==========================================
                //ネットワーク接続構成チェック処理初期化
                //==========================================
                ncr.Initialize( config, icon );

                form.Initialize
                (
                  config,
                  nc,
                  ncr,
                  bitmap
              );
            }
            catch ( FatalSystemException ex )
            {
                form.InitializeAsFatal( ncr, ex.Reason );
            }
            Application.Run( form );
            DisallowFirewall();
        }

        /// <summary>
        /// 実行結果テキストファイルを読み込む。
        /// </summary>
        /// <param name="result">読み込んだ結果の格納先</param>
        /// <returns>読み込み結果</returns>
        public static bool ReadResult( out Dictionary<string, string> result )
        {
            result = new Dictionary<string, string>();
            Regex r1 = new Regex( @"^\s*(#|$)" );
            Regex r2 = new Regex( @"^([0-9a-zA-Z_]+):(.*)" );
            try
            {
                string[] lines = File.ReadAllLines( "NATType.txt" );
                foreach
                (
                    var l
                    in
                    lines
                )
                {
                    if ( r1.Match( l ).Success ) { continue; }
                    var m = r2.Match( l );
                    if ( !m.Success )
                    {
                        Log( "ReadResult: Illegal format: {0}", l );
                        return false;
                    }
                    result[m.Groups[1].Value] = m.Groups[2].Value;
                }
            }
            catch ( Exception )
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 設定ファイルを読み込む。
        /// </summary>
        /// <param name="result">読み込んだ結果の格納先</param>
        /// <returns>読み込み結果</returns>
        public static bool ReadConfiguration( out object result )
        {
            result = null;
            try
            {
                string src = File.ReadAllText( "Configuration.json" );
                result = DynamicJson.Parse( src );
                return true;
            }
            catch ( IOException ex )
            {
                Log( "ReadConfiguration: {0}", ex );
                return false;
            }
            catch ( System.Xml.XmlException ex )
            {
                Log( "ReadConfiguration: {0}", ex );
                return false;
            }
        }

        /// <summary>
        /// 内部コマンドを実行する。
        /// </summary>
        /// <param name="command">コマンド名</param>
        /// <param name="arg">コマンドライン引数</param>
        /// <param name="millisecond">プロセス終了待ち時間</param>
        /// <returns>コマンド実行結果</returns>
        public static int ExecuteInternalCommand( string command, string arg, int millisecond = 1000 )
        {
            int result;
            Int64 peakPagedMemorySize = 0;
            Int64 peakVirtualMemorySize = 0;
            Int64 peakWorkingSet = 0;
            Process process = new Process();
            try
            {
                Log( "        ================ ExecuteInternalCommand(command={0}, arg={1}, millisecond={2})", command, arg, millisecond );
                process.StartInfo.FileName = command;
                process.StartInfo.Arguments = arg;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;
                process.Start();
                try
                {
                    while ( !process.HasExited )
                    {
                        process.Refresh();
                        Log( "        physical memory usage: {0}", process.WorkingSet64 );
                        Log( "        base priority: {0}", process.BasePriority );
                        Log( "        priority class: {0}", process.PriorityClass );
                        Log( "        user processor time: {0}", process.UserProcessorTime );
                        Log( "        privileged processor time: {0}", process.PrivilegedProcessorTime );
                        Log( "        total processor time: {0}", process.TotalProcessorTime );
                        peakPagedMemorySize = process.PeakPagedMemorySize64;
                        peakVirtualMemorySize = process.PeakVirtualMemorySize64;
                        peakWorkingSet = process.PeakWorkingSet64;
                        if ( process.Responding )
                        { Log( "        [Status=Running]" ); }
                        else
                        { Log( "        [Status=NotResponding]" ); }
                        if ( process.WaitForExit( millisecond ) ) { break; }
                    }
                }
                catch ( System.InvalidOperationException ex )
                {
                    Log( "        [Status=InvalidOperationException]: " + ex.ToString() );
                }

                Log( "        ..." );
                Log( "        [ExitCode={0}]", process.ExitCode );
                result = process.ExitCode;
                Log( "        Peak physical memory usage of the process: {0}", peakWorkingSet );
                Log( "        Peak paged memory usage of the process: {0}", peakPagedMemorySize );
                Log( "        Peak virtual memory usage of the process: {0}", peakVirtualMemorySize );
            }
            catch ( Exception ex )
            {
                Log( "        Exception: " + ex.ToString() );
                result = 127;
            }
            finally
            {
                if ( process != null )
                {
                    process.Close();
                    Log( "        Process closed" );
                }
            }
            Log( "        ================ ExecuteInternalCommand(): {0}", result );
            return result;
        }
        private static Dictionary<String, String> _cheat_sheet = new Dictionary<string, string>();

        /// <summary>
        /// チートシートの読み込み
        /// </summary>
        private static void ReadCheatSheet()
        {
            const String Path = "SyroLia_CheatSheet.txt";
            if ( !File.Exists( Path ) ) { return; }
            Regex r1 = new Regex( @"^\s*(#|$)" );
            Regex r2 = new Regex( @"^([0-9a-zA-Z_]+):(.*)" );
            string[] lines = File.ReadAllLines( Path );
            foreach
            (
                var l
                in
                lines
            )
            {
                if ( r1.Match( l ).Success ) { continue; }
                var m = r2.Match( l );
                if ( !m.Success )
                {
                    Log( "ReadCheatSheet: Illegal format: {0}", l );
                    return;
                }
                _cheat_sheet[m.Groups[1].Value] = m.Groups[2].Value;
            }
        }

        /// <summary>
        /// ファイアウォールに対して本プロセスを例外として登録する。
        /// </summary>
        private static void AllowFirewall()
        {
            DirectoryInfo dir = Directory.GetParent( Assembly.GetExecutingAssembly().Location );
            Int32 r = Program.ExecuteInternalCommand( "netsh", String.Format( "firewall add allowedprogram program=\"{0}\\{1}\" name=for_network_check mode=ENABLE scope=ALL profile=CURRENT", dir, @"PELVARIX\NATTypeCheckTool.exe" ) );
            if ( r != 0 ) { throw new FatalSystemException( FatalSystemError.InternalError ); }
            r = Program.ExecuteInternalCommand( "netsh", String.Format( "firewall add allowedprogram program=\"{0}\\{1}\" name=for_network_check mode=ENABLE scope=ALL profile=CURRENT", dir, @"PELVARIX\DalraLix.exe" ) );
            if ( r != 0 ) { throw new FatalSystemException( FatalSystemError.InternalError ); }
            r = Program.ExecuteInternalCommand( "netsh", String.Format( "firewall add allowedprogram program=\"{0}\\{1}\" name=for_network_check mode=ENABLE scope=ALL profile=CURRENT", dir, @"SyroLia.exe" ) );
            if ( r != 0 ) { throw new FatalSystemException( FatalSystemError.InternalError ); }
        }

        /// <summary>
        /// ファイアウォールに対して本プロセスを例外として登録を解除する。
        /// </summary>
        private static void DisallowFirewall()
        {
            DirectoryInfo dir = Directory.GetParent( Assembly.GetExecutingAssembly().Location );
            Program.ExecuteInternalCommand( "netsh", String.Format( "firewall delete allowedprogram program=\"{0}\\{1}\"", dir, @"PELVARIX\NATTypeCheckTool.exe" ) );
            Program.ExecuteInternalCommand( "netsh", String.Format( "firewall delete allowedprogram program=\"{0}\\{1}\"", dir, @"PELVARIX\DalraLix.exe" ) );
            Program.ExecuteInternalCommand( "netsh", String.Format( "firewall delete allowedprogram program=\"{0}\\{1}\"", dir, @"SyroLia.exe" ) );
        }

        /// <summary>
        /// ネットワーク カテゴリ
        /// </summary>
        public enum NetworkCategory : Int32
        {
            Unknown = 0,
            Private = 1,
            Public = 2,
            Authenticated = 3,
            NoNetwork = 4
        }

        /// <summary>
        /// 使用されているネットワークカテゴリを取得する。
        /// </summary>
        /// <returns></returns>
        public static NetworkCategory GetNetworkCategory()
        {
            if ( _cheat_sheet.ContainsKey( "GetNetworkCategory" ) )
            {
                switch ( _cheat_sheet["GetNetworkCategory"] )
                {
                    case "Private":         return NetworkCategory.Private;
                    case "Public":          return NetworkCategory.Public;
                    case "Authenticated":   return NetworkCategory.Authenticated;
                    default:                throw new FatalSystemException( FatalSystemError.InternalError );
                }
            }
            int r = Program.ExecuteInternalCommand( @"PELVARIX\getNetworkCategory.exe", "" );
            switch ( r )
            {
                case 5:
                    return NetworkCategory.Private;
                case 6:
                    return NetworkCategory.Public;
                case 7:
                    return NetworkCategory.Authenticated;
                case 101:
                    return NetworkCategory.NoNetwork;
                case 32:
                case 127:
                    throw new FatalSystemException( FatalSystemError.InternalError );
                default:
                    throw new FatalSystemException( FatalSystemError.InternalError );
            }
        }

        /// <summary>
        /// 使用されているネットワークカテゴリを設定する。
        /// </summary>
        /// <returns></returns>
        public static bool SetNetworkCategory( NetworkCategory c )
        {
            if ( _cheat_sheet.ContainsKey( "SetNetworkCategory" ) )
            {
                switch ( _cheat_sheet["SetNetworkCategory"] )
                {
                    case "true": return true;
                    case "false": return false;
                    default: throw new FatalSystemException( FatalSystemError.InternalError );
                }
            }
            int r = Program.ExecuteInternalCommand( @"PELVARIX\getNetworkCategory.exe", "set " + c.ToString() );
            switch ( r )
            {
                case 0:
                    return true;
                case 32:
                case 127:
                    throw new FatalSystemException( FatalSystemError.InternalError );
                default:
                    return false;
            }
        }

        /// <summary>
        /// NAT構成をチェックする。
        /// </summary>
        /// <returns></returns>
        public static Dictionary<string, string> CheckNATType()
        {
            if ( _cheat_sheet.ContainsKey( "CheckNATType" ) )
            {
                switch ( _cheat_sheet["CheckNATType"] )
                {
                    case "IOError":         throw new FatalSystemException( FatalSystemError.IOError );
                    case "InternalError":   throw new FatalSystemException( FatalSystemError.InternalError );
                    default:
                        Dictionary<String, String> result1;
                        ReadResult( out result1 );
                        return result1;
                }
            }
            int r = Program.ExecuteInternalCommand( @"PELVARIX\NATTypeCheckTool.exe", "", 3000 );
            switch ( r )
            {
                case 0:
                    Dictionary<String, String> result2;
                    if ( !ReadResult( out result2  ) )
                    {
                        throw new FatalSystemException( FatalSystemError.IOError );
                    }
                    return result2;
                case 31:
                    throw new FatalSystemException( FatalSystemError.IOError );
                case 32:
                case 127:
                    throw new FatalSystemException( FatalSystemError.InternalError );
                default:
                    throw new FatalSystemException( FatalSystemError.InternalError );
            }
        }

        /// <summary>
        /// WOLリスナーの動作をチェックする。
        /// </summary>
        /// <returns></returns>
        public static bool CheckWOL( int[] ports, out List<DalraLix.Error<DalraLix.WOLCheckResult>> w )
        {
            if ( _cheat_sheet.ContainsKey( "CheckWOL" ) )
            {
                switch ( _cheat_sheet["CheckWOL"] )
                {
                    case "IOError":         throw new FatalSystemException( FatalSystemError.IOError );
                    case "InternalError":   throw new FatalSystemException( FatalSystemError.InternalError );
                    case "true":
                        w = new List<DalraLix.Error<DalraLix.WOLCheckResult>>();
                        return true;
                    default:
                        DalraLix.ErrorStore<DalraLix.WOLCheckResult>.Load( "WOLCheckError", out w );
                        return false;
                }
            }
            DalraLix.ErrorStore<DalraLix.WOLCheckResult>.Clear( "WOLCheckError" );
            String s = String.Join( ",", ports.Select( i => i.ToString() ) );
            int r = Program.ExecuteInternalCommand( @"PELVARIX\\DalraLix.exe", "/check " + s );
            switch ( r )
            {
                case 0:     
                    DalraLix.ErrorStore<DalraLix.WOLCheckResult>.Load( "WOLCheckError", out w );
                    return true;
                case 31:    throw new FatalSystemException( FatalSystemError.IOError );
                case 32:
                case 127:   throw new FatalSystemException( FatalSystemError.InternalError );
                default:
                    DalraLix.ErrorStore<DalraLix.WOLCheckResult>.Load( "WOLCheckError", out w );
                    return false;
            }
        }

        /// <summary>
        /// WOLリスナーの動作をチェックする。
        /// </summary>
        /// <returns></returns>
        public static bool CheckWOLDirect( int[] ports, out List<DalraLix.Error<DalraLix.WOLCheckResult>> w )
        {
            if ( _cheat_sheet.ContainsKey( "CheckWOLDirect" ) )
            {
                switch ( _cheat_sheet["CheckWOLDirect"] )
                {
                    case "IOError":         throw new FatalSystemException( FatalSystemError.IOError );
                    case "InternalError":   throw new FatalSystemException( FatalSystemError.InternalError );
                    case "true":
                        w = new List<DalraLix.Error<DalraLix.WOLCheckResult>>();
                        return true;
                    default:
                        DalraLix.ErrorStore<DalraLix.WOLCheckResult>.Load( "WOLCheckError", out w );
                        return false;
                }
            }
            DalraLix.ErrorStore<DalraLix.WOLCheckResult>.Clear( "WOLCheckError" );
            String s = String.Join( ",", ports.Select( i => i.ToString() ) );
            int r = Program.ExecuteInternalCommand( @"PELVARIX\\DalraLix.exe", "/check /direct " + s );
            switch ( r )
            {
                case 0:     
                    DalraLix.ErrorStore<DalraLix.WOLCheckResult>.Load( "WOLCheckError", out w );
                    return true;
                case 31:    throw new FatalSystemException( FatalSystemError.IOError );
                case 32:
                case 127:   throw new FatalSystemException( FatalSystemError.InternalError );
                default:
                    DalraLix.ErrorStore<DalraLix.WOLCheckResult>.Load( "WOLCheckError", out w );
                    return false;
            }
        }

        /// <summary>
        /// 本当にWOLが動作するかをチェックする。
        /// </summary>
        /// <returns></returns>
        public static bool CheckRealWoW( out List<DalraLix.Error<DalraLix.WOLCheckResult>> w )
        {
            if ( _cheat_sheet.ContainsKey( "CheckRealWoW" ) )
            {
                switch ( _cheat_sheet["CheckRealWoW"] )
                {
                    case "IOError":         throw new FatalSystemException( FatalSystemError.IOError );
                    case "InternalError":   throw new FatalSystemException( FatalSystemError.InternalError );
                    case "true":
                        w = new List<DalraLix.Error<DalraLix.WOLCheckResult>>();
                        return true;
                    default:
                        DalraLix.ErrorStore<DalraLix.WOLCheckResult>.Load( "WOLCheckError", out w );
                        return false;
                }
            }
            DalraLix.ErrorStore<DalraLix.WOLCheckResult>.Clear( "WOLCheckError" );
            int r = Program.ExecuteInternalCommand( @"PELVARIX\\DalraLix.exe", "/check /realwow" );
            switch ( r )
            {
                case 0:     
                    DalraLix.ErrorStore<DalraLix.WOLCheckResult>.Load( "WOLCheckError", out w );
                    return true;
                case 31:    throw new FatalSystemException( FatalSystemError.IOError );
                case 32:
                case 127:   throw new FatalSystemException( FatalSystemError.InternalError );
                default:
                    DalraLix.ErrorStore<DalraLix.WOLCheckResult>.Load( "WOLCheckError", out w );
                    return false;
            }
        }

        /// <summary>
        /// UPnP設定情報を表示する。
        /// </summary>
        public static void CheckUPnP()
        {
            if ( !File.Exists( "SetPortForward.log" ) ) { return; }
            int r = Program.ExecuteInternalCommand( @"PELVARIX\SetPortForward.exe", "dum info dum dum" );
            if ( r != 0 ) { throw new FatalSystemException( FatalSystemError.InternalError ); }
        }
    }
    
    namespace Properties
    {
        /// <summary>
        /// Settings レイヤー
        /// </summary>
        [System.CodeDom.Compiler.GeneratedCodeAttribute( "Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "12.0.0.0" )]
        internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
        {

            private static Settings defaultInstance = ( (Settings)( global::System.Configuration.ApplicationSettingsBase.Synchronized( new Settings() ) ) );

            public static Settings Default
            {
                get
                {
                    return defaultInstance;
                }
            }
        }
    }
}
