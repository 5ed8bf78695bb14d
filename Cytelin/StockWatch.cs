/*
 * Watches one stock code through a CyveTroUnitClient and raises FindBlockTrade when its volume
 * grows by at least a threshold between notifications. The constructor reads the name, the
 * threshold and a starting volume, then subscribes to volume notifications. Each notification
 * compares against the stored volume and updates it. On a large enough jump it fetches time, price
 * and tick mark to report.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Cytelin.CyveTroUnit;

namespace Cytelin
{
	public class StockWatchEventArgs : EventArgs
	{
		public StockWatchEventArgs() {}

		public string time;
		public string name;
		public string tick;
		public string volume;
		public string mark;
	}

	public class StockWatch
	{
		public delegate void StockWatchEventHandler(object sender, StockWatchEventArgs e);
		public event StockWatchEventHandler FindBlockTrade;

		CyveTroUnitClient ddeClient;
		CyveTroUnitTask taskMain;
		string name;
		int volume;
		/// <summary>
		/// Volume-increase threshold: lot alone for 9-character dotted numeric codes and
		/// non-numeric codes, otherwise the unit share count times lot.
		/// </summary>
		int block;
		/// <summary>
		/// When true, prices are shown with one decimal place instead of being rounded to an
		/// integer.
		/// </summary>
		bool tpx = false;

		public StockWatch ()
		{
		}

		internal StockWatch (CyveTroUnitTask task, string stockcode, int lot)
		{
			taskMain = task;
			
			ddeClient = new CyveTroUnitClient("RSS", stockcode, taskMain);
			byte[] buf = ddeClient.Request ("銘柄コード", 1, 60000);
			// The name is the code item, a space, then the name item, with NUL characters stripped
			// from both.
			name = Encoding.Default.GetString (buf).Replace ("\0","");
			name += " ";
			buf = ddeClient.Request ("銘柄名称", 1, 60000);
			name += Encoding.Default.GetString (buf).Replace ("\0", "");
			
			string es;
			if (Regex.Match (stockcode, "^[0-9]").Success)
			{
				string[] exch = stockcode.Split ('.');
				// Example: for "123450005.X" the first part has 9 characters, so block equals lot,
				// and characters 5 to 8, "0005", set tpx.
				if ((exch.Length == 2) && (exch[0].Length == 9))
				{
					block = lot;
					if (exch[0].Substring (5,4).ToUpper () == "0005")
					{
						tpx = true;
					}
				}
				else
				{
					buf = ddeClient.Request ("単位株数", 1, 60000);
					es = Encoding.Default.GetString (buf).Replace ("\0", "");
					// Example: a unit of 100 and a lot of 10 give a block of 1000.
					block = Convert.ToInt32 (es) * lot;
				}
			}
			else
			{
				string[] exch = stockcode.Split ('.');
				// A non-numeric code is tpx when its third dot-separated part is T.
				switch ((exch.Length > 2) ? exch[2].ToUpper () : "")
				{
					case "T": tpx = true; break;
				}
				block = lot;
			}
			buf = ddeClient.Request ("出来高", 1, 60000);
			es = Encoding.Default.GetString (buf).Replace ("\0", "");
			// The starting volume is the baseline, so the first notification's difference counts
			// only new trading.
			volume = Convert.ToInt32 (es);

			ddeClient.Advise += new CyveTroUnitClient.NotifyEventHandler(OnNotifyEvent);
			ddeClient.StartNotify ("出来高", 1, true, 60000);
		}

		public void Setup()
		{
			StockWatchEventArgs s = new StockWatchEventArgs();

			s.time = "";
			s.name = name;
			s.tick = "";
			s.volume = "";
			s.mark = "";
			FindBlockTrade (this, s);
		}

		private void OnNotifyEvent(object sender, CyveTroUnitClient.NotifyEventArgs args)
		{
			if (args.Item == "出来高")
			{
				string sv = Encoding.Default.GetString (args.Data).Replace ("\0", "");
				int vol = Convert.ToInt32 (sv);

				// Example: stored 5000 and notified 6200 with block 1000 give diff 1200, which is
				// reported. The stored volume is updated even when diff is below block.
				if (volume != vol)
				{
					int diff = vol - volume;
					volume = vol;

					if (diff >= block)
					{
						// Up to five tries. A successful report sets cnt to 5 to end the loop, and
						// any exception waits 10 ms and retries, so after five failures the jump
						// is not reported.
						for (int cnt = 0; cnt < 5; cnt++)
						{
							try
							{
								byte[] buf;

								buf = ddeClient.Request ("更新時刻", 1, 60000);
								string time = Encoding.Default.GetString (buf).Replace ("\0", "").PadLeft (9);
								buf = ddeClient.Request ("現在値", 1, 60000);
								string tick = Encoding.Default.GetString (buf).Replace ("\0", "").PadLeft (9);
								buf = ddeClient.Request ("現在値ティック", 1, 60000);
								string mark = Encoding.Default.GetString (buf).Replace ("\0", "").PadLeft (9);

								time = time.Trim ();
								if (!tpx)
								{
									// Example: "1234.0" becomes "1234" here, while the tpx branch
									// gives "1234.0".
									tick = Convert.ToString (Convert.ToInt32 (Convert.ToSingle(tick)));
								}
								else
								{
									tick = Convert.ToSingle(tick).ToString ("0.0");
								}
								mark = mark.Trim ();

								StockWatchEventArgs s = new StockWatchEventArgs();

								s.time = time;
								s.name = name;
								s.tick = tick + " " + mark;
								s.volume = Convert.ToString(diff);
								s.mark = mark;
								FindBlockTrade (this, s);
								cnt = 5;
							}
							catch
							{
								Thread.Sleep (10);
							}
						}
					}
				}
			}
		}
	}
}
