/*
 * Tests StockWatch against a quotes file written by Quotes. Each test creates a task, watches one
 * code with a lot, edits the file's volume or time, and pumps messages until a FindBlockTrade
 * event arrives or the wait ends. The pump is needed because Advise is posted to the test thread's
 * WindowsFormsSynchronizationContext and runs only when its messages are handled.
 */
using System;
using System.Collections;
using System.Threading;
using System.Windows.Forms;
using Cytelin.CyveTroUnit;
using Xunit;

namespace Cytelin.Tests
{
	public class StockWatchTest
	{
		readonly Quotes quotes = new Quotes();
		readonly ArrayList trades = new ArrayList();
		StockWatch watch;

		void Watch(CyveTroUnitTask task, string code, int lot)
		{
			// As on the window's thread, Advise is posted to the thread that created the client.
			SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
			// Held here as FormFinder holds it: the task keeps its clients only weakly.
			watch = new StockWatch(task, code, lot);
			watch.FindBlockTrade += delegate(object sender, StockWatchEventArgs e) { trades.Add(e); };
		}

		[Fact]
		public void BlockTradeRaisesTimeNamePriceMarkAndJump()
		{
			quotes.Stock("7203", "サンプル自動車", 100, 1520000, "2514.0", "↑");
			using (CyveTroUnitTask task = new CyveTroUnitTask())
			{
				Watch(task, "7203", 10);
				quotes.Set("7203", "更新時刻", "10:16");
				quotes.Set("7203", "出来高", 1521500);
				// Volume rises by 1500 over 1520000, above the block of unit 100 × lot 10 = 1000
				// shares, so one trade with volume 1500 is expected.
				Quotes.Pump(delegate { return trades.Count > 0; }, 5000);
			}
			StockWatchEventArgs trade = (StockWatchEventArgs)Assert.Single(trades);
			Assert.Equal(new string[] { "10:16", "7203 サンプル自動車", "2514 ↑", "1500", "↑" },
				new string[] { trade.time, trade.name, trade.tick, trade.volume, trade.mark });
		}

		[Fact]
		public void UnknownStockThrowsRequestFailed()
		{
			quotes.Stock("7203", "サンプル自動車", 100, 1520000, "2514.0", "↑");
			using (CyveTroUnitTask task = new CyveTroUnitTask())
			{
				Assert.Throws<CyveTroRequestFailedException>(delegate { new StockWatch(task, "9999", 10); });
			}
		}

		[Fact]
		public void BlockIsUnitTimesLotMeasuredFromTheLastUpdate()
		{
			quotes.Stock("7203", "サンプル自動車", 100, 1520000, "2514.0", "↑");
			using (CyveTroUnitTask task = new CyveTroUnitTask())
			{
				Watch(task, "7203", 10);
				quotes.Set("7203", "出来高", 1520999);
				Quotes.Pump(delegate { return false; }, 1000);
				// Each step alone is under 1000 (999, then 999), so nothing fires although the
				// total passes 1000; the next step of exactly 1000 does.
				quotes.Set("7203", "出来高", 1521998);
				Quotes.Pump(delegate { return false; }, 1000);
				Assert.Empty(trades);
				quotes.Set("7203", "出来高", 1522998);
				Quotes.Pump(delegate { return trades.Count > 0; }, 5000);
			}
			Assert.Equal("1000", ((StockWatchEventArgs)Assert.Single(trades)).volume);
		}

		[Fact]
		public void NineCharacterCodeTakesTheLotAndTpxKeepsOneDecimal()
		{
			quotes.Stock("900000005.X", "サンプル指数", 0, 350000, "1843.27", "↓");
			using (CyveTroUnitTask task = new CyveTroUnitTask())
			{
				Watch(task, "900000005.X", 500);
				// No unit is stored for this code, so the block is the lot itself: a rise of 499
				// stays below 500, and the following rise of 500 fires.
				quotes.Set("900000005.X", "出来高", 350499);
				Quotes.Pump(delegate { return false; }, 1000);
				Assert.Empty(trades);
				quotes.Set("900000005.X", "出来高", 350999);
				Quotes.Pump(delegate { return trades.Count > 0; }, 5000);
			}
			Assert.Equal("1843.3 ↓", ((StockWatchEventArgs)Assert.Single(trades)).tick);
		}
	}
}
