using System.Collections.Generic;
using bririlin.unity.native;
using bririlin.unity.ui;
using bririlin.common.cfg;
using System.Linq;
using java.lang;

namespace bririlin.unity.io
{
	/// <summary>
	/// Http接続を行います。 スレッドセーフな内部クラスを使用しており、 マルチスレッドでの使用が可能です。
	/// 複数通信を同時に行いたい場合はスレッド毎に通信を行って下さい。 UIスレッドで通信を行うとダイアログ表示中に通信が行われ、
	/// iOS版ではスレッドにロックがかかりダイアログの表示が行われなくなりますので 他スレッドで通信して下さい。
	/// </summary>
	public class Http
	{
		/// <summary>
		/// エラーコード:正常終了
		/// </summary>
		public const int HTTP_OK = 0;
		/// <summary>
		/// エラーコード:MyMenuが取得できない
		/// </summary>
		public const int HTTP_NOMYMENU = -1;
		/// <summary>
		/// 通信内部エラー
		/// </summary>
		public const int HTTP_NG = -98;
		/// <summary>
		/// 権限エラー
		/// </summary>
		public const int HTTP_PERMISSION = -99;

        /// <summary>
        /// 通信中に再試行可能かどうか
        /// </summary>
        internal static bool IsRetryEnable { get; set; }

		/// <summary>
		/// Http通信インスタンス
		/// </summary>
		private static HttpObject http_ = new HttpObject (false);
		/// <summary>
		/// スレッドセーフ用ロックオブジェクト
		/// </summary>
		static System.Object lock_ = new System.Object ();
		/// <summary>
		/// Http通信中のスレッド及びHttpObject
		/// </summary>
		static List<HttpThread> httpThreads_ = new List<HttpThread> ();

		static string[][] HTTP_TO_HTTPS = new string[][] {
			new string[] { "park.legacy.example", "park.example" },
			new string[] { "dev.legacy.example", "dev.games.example" },
			new string[] { "title-a.legacy.example", "title-a.games.example" },
			new string[] { "title-b.legacy.example", "title-b.games.example" },
			new string[] { "title-c.legacy.example", "title-c.games.example" },
		};
		
		/// <summary>
		/// URLをHTTPS対応して変換する
		/// </summary>
		/// <param name="url">URL</param>
		/// <returns>HTTPS対応済みURL</returns>
		internal static string GetHttpsUrl (string url)
		{
			if (Config.HTTPS) {
				foreach (var httpToHttps in HTTP_TO_HTTPS) {
					url = url.Replace (httpToHttps [0], httpToHttps [1]);
				}
				url = url.Replace ("http://", "https://");
			}
			return url;
		}
		
		/// <summary>
		/// コンストラクタ。利用しない。
		/// </summary>
		protected Http ()
		{
		}
		
		/// <summary>
		/// 指定したURLに通信を行います。 チェックサムを行います。
		/// </summary>
		/// <param name='url'>
		/// URL
		/// </param>
		/// <param name='send'>
		/// 送信データ
		/// </param>
		/// <param name='check'>
		/// true:チェックサム有り false:無し
		/// </param>
		/// <returns>
		/// 受信データ
		/// </returns>
		public static byte[] Connect (string url, byte[] send, bool check)
		{
			return Connect (url, send, check, false) [0];
		}
		
		/// <summary>
		/// 指定したURLに通信を行います。 チェックサムを行います。 レスポンスデータの最初にpartsが有った場合分割します。
		/// </summary>
		/// <param name='url'>
		/// URL
		/// </param>
		/// <param name='send'>
		/// 送信データ
		/// </param>
		/// <param name='check'>
		/// true:チェックサム有り false:無し
		/// </param>
		/// <param name='split'>
		/// true:レスポンスを分割する false:分割しない
		/// </param>
		/// <returns>
		/// 受信データ
		/// </returns>
		public static byte[][] Connect (string url, byte[] send, bool check, bool split)
		{
			var httpThread = MakeHttp ();
			try
			{
// 開発モードでUIスレッドで通信した場合警告を出す
// V1以下の通信はUIスレッドから行っていた為
#if !UNITY_WP8
				if( Config.DEBUG 
					&& IApplication.GetCurrentApp().CheckUiThread() ) {
					
					BririlinPlugin.ShowToast( "UIスレッドで通信が行われました。\niOS版ではフリーズします。\n" + url, ToastLength.SHORT );
				}
#endif
				// HTTP通信中に中断された場合、retry処理中にも例外が飛んでくるため
				// ここでは例外処理を行わない.上位で再度リトライ処理を行うため
				return httpThread.http_.Connect (url, send, check, split);
			}
			finally
			{
				// スレッドセーフ対応
				lock ( lock_ )
				{
					httpThreads_.Remove( httpThread );
					httpThreads_.Insert( 0, httpThread );
				}
				
				httpThread.connect_ = false;
			}
		}
		
		/// <summary>
		/// 通信を中断します。 他のスレッドから利用して下さい。
		/// </summary>
		public static void Interrupt ()
		{
			// スレッドセーフ対応
			lock ( lock_ )
			{
				foreach( var httpThread in httpThreads_ )
				{
					try
					{
						if( httpThread.connect_ )
						{
							httpThread.http_.Interrupt();
						}
					}
					catch {}
				}
			}
		}

		/// <summary>
		/// 最後の通信が正常に終了したか確認します。
		/// </summary>
		/// <returns>
		///   0:正常終了です。
		///  -1:エラー(ログイン不備です)
		/// -98:エラー(原因不明の内部エラーです)
		/// -99:エラー(ログイン不備です)
		/// </returns>
		/// <remarks>
		/// HTTP_OK = 0:正常終了です。<br />
		/// HTTP_NOMYMENU = -1:エラーログイン不備です。<br />
		/// HTTP_NG = -98:エラー原因不明の内部エラーです。<br />
		/// HTTP_PERMISSION = -99:エラーログイン不備です。<br />
		/// </remarks>
		public static int GetErrorCode ()
		{
			var httpThread = GetHttp ();
			if (httpThread == null)
			{
				return HTTP_OK;
			}
			
			return httpThread.http_.GetErrorCode ();
		}
		
		/// <summary>
		/// 最後の通信が正常に終了したか確認します。
		/// </summary>
		/// <returns>
		/// エラーメッセージ
		/// </returns>
		public static string GetErrorText ()
		{
			var httpThread = GetHttp ();
			if (httpThread == null)
			{
				return "";
			}
			
			return httpThread.http_.GetErrorText ();
		}

		/// <summary>
		/// 最後の通信が正常に終了したか確認します。
		/// </summary>
		/// <returns>
		/// エラーメッセージPhase2
		/// </returns>
		public static string GetErrorText2 ()
		{
			var httpThread = GetHttp ();
			if (httpThread == null)
			{
				return "";
			}
			
			return httpThread.http_.GetErrorText2 ();
		}

		/// <summary>
		/// 最後の通信が正常に終了したか確認します。
		/// </summary>
		/// <returns>
		/// エラーURL
		/// </returns>
		public static string GetErrorUrl ()
		{
			var httpThread = GetHttp ();
			if (httpThread == null)
			{
				return "";
			}
			
			return httpThread.http_.GetErrorUrl ();
		}
		
		/// <summary>
		/// 最後の通信が正常に終了したか確認し、エラー状態を初期化します。
		/// </summary>
		/// <returns>
		///   0:正常終了です。
		///  -1:エラー(ログイン不備です)
		/// -98:エラー(原因不明の内部エラーです)
		/// -99:エラー(ログイン不備です)
		/// </returns>
		/// <remarks>
		/// HTTP_OK = 0:正常終了です。<br />
		/// HTTP_NOMYMENU = -1:エラーログイン不備です。<br />
		/// HTTP_NG = -98:エラー原因不明の内部エラーです。<br />
		/// HTTP_PERMISSION = -99:エラーログイン不備です。<br />
		/// メソッド利用により、同一メソッドは引き続き利用できなくなりますのでご注意下さい。
		/// </remarks>
		public static int PopErrorCode ()
		{
			var httpThread = GetHttp ();
			if (httpThread == null)
			{
				return HTTP_OK;
			}
			
			return httpThread.http_.PopErrorCode ();
		}
		
		/// <summary>
		/// 最後の通信が正常に終了したか確認し、エラー状態を初期化します。
		/// </summary>
		/// <returns>
		/// エラーメッセージ
		/// </returns>
		/// メソッド利用により、同一メソッドは引き続き利用できなくなりますのでご注意下さい。
		public static string PopErrorText ()
		{
			var httpThread = GetHttp ();
			if (httpThread == null)
			{
				return "";
			}
			
			return httpThread.http_.PopErrorText ();
		}
		
		/// <summary>
		/// 最後の通信が正常に終了したか確認し、エラー状態を初期化します。
		/// </summary>
		/// <returns>
		/// エラーURL
		/// </returns>
		/// メソッド利用により、同一メソッドは引き続き利用できなくなりますのでご注意下さい。
		public static string PopErrorUrl ()
		{
			var httpThread = GetHttp ();
			if (httpThread == null)
			{
				return "";
			}
			
			return httpThread.http_.PopErrorUrl ();
		}
		
		/// <summary>
		/// 通信に利用するHttpObjectを作成し登録します。
		/// </summary>
		/// <returns>
		/// 登録したHttpObject
		/// </returns>
		private static HttpThread MakeHttp ()
		{
			var currentThread = JThread.CurrentThread ();
			
			// スレッドセーフ対応
			lock ( lock_ )
			{
				// Http通信中のスレッドから探す
				HttpThread result = null;
				for( int i = 0; i < httpThreads_.Count; i++ )
				{
					HttpThread httpThread = httpThreads_[ i ];
					if( httpThread.thread_ != currentThread )
					{
						continue;
					}
					// 前に呼び出したスレッドなら登録順を戻して返却
					if( i != 0 )
					{
						httpThreads_.RemoveAt( i );
						httpThreads_.Insert( 0, httpThread );
					}
					
					result = httpThread;
					break;
				}
				
				if( result == null )
				{
					// 該当HttpObjectが無いのなら新規に作成し登録
					result = new HttpThread();
					result.http_ = new HttpObject( Http.IsRetryEnable );
					result.http_.IsRetryEnable = Http.IsRetryEnable;
					result.thread_ = currentThread;
					
					httpThreads_.Insert( 0, result );
					// 20スレッド以上は作らないように、及び余剰HttpObjectは破棄
					if( httpThreads_.Count > 20 )
					{
						for( int i = httpThreads_.Count - 1; i >= 0; i-- )
						{
							if( !httpThreads_[ i ].connect_ )
							{
								httpThreads_.RemoveAt( i );
								break;
							}
						}
					}
				}
				
				// エラー情報等をクリアする為再度作成し直し
				result.http_ = new HttpObject( Http.IsRetryEnable );
				result.connect_ = true;
				
				return result;
			}
		}
		
		/// <summary>
		/// Http通信に使用したHttpObjectを取得します。
		/// </summary>
		/// <returns>
		/// 前回Http通信に使用したHttpObject
		/// </returns>
		private static HttpThread GetHttp ()
		{
			if (httpThreads_.Count <= 0)
			{
				return null;
			}
			
			var currentThread = JThread.CurrentThread ();
			
			// スレッドセーフ対応
			lock ( lock_ )
			{
				for( int i = 0; i < httpThreads_.Count; i++ )
				{
					HttpThread httpThread = httpThreads_[ i ];
					if( httpThread.thread_ == currentThread )
					{
						return httpThread;
					}
				}
				
				// 過去に通信が行われていた場合は終了しているスレッドを返す
				for( int i = 0; i < httpThreads_.Count; i++ )
				{
					HttpThread httpThread = httpThreads_[ i ];
					if( !httpThread.connect_ )
					{
						return httpThread;
					}
				}
				
				return httpThreads_[0];
			}
		}
		
		/// <summary>
		/// Http通信スレッド構造体
		/// </summary>
		private class HttpThread
		{
			/// <summary>
			/// 通信を行ったスレッド
			/// </summary>
			public JThread thread_;
			/// <summary>
			/// 通信データ
			/// </summary>
			public HttpObject http_;
			/// <summary>
			/// 通信中かどうか
			/// </summary>
			public bool connect_;
		}
	}
}
