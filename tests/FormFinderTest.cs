/*
 * Tests the finder window in two ways: built in this process and inspected through reflection, or
 * run as a separate program by Quotes.Start, whose list rows are read back as text. The
 * constructor writes a fresh quotes file and points RSS_FILE at it before any program starts, so
 * the child process inherits that variable. Changing a value in the file between reads drives the
 * row updates.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Cytelin.Tests
{
	public class FormFinderTest
	{
		readonly Quotes quotes = new Quotes();

		public FormFinderTest()
		{
			quotes.Stock("7203", "サンプル自動車", 100, 1520000, "2514.0", "↑");
			quotes.Stock("6758", "サンプル電機", 100, 800000, "3120.0", "↓");
		}

		[Fact]
		public void StartOpensTheTitledWindowThatSwallowsKeys()
		{
			using (FormFinder form = new FormFinder())
			{
				ListView list = (ListView)Quotes.Field(form, "listViewFinder");
				Assert.Equal("大人買検知機", form.Text);
				Assert.Equal(new string[] { "時刻", "銘柄", "約定値", "出来高" },
					new string[] { list.Columns[0].Text, list.Columns[1].Text, list.Columns[2].Text, list.Columns[3].Text });
				Assert.NotNull(form.Icon);
				KeyPressEventArgs key = new KeyPressEventArgs('a');
				// OnKeyPress is protected, so it is invoked through reflection to see whether the
				// form marks the key handled.
				typeof(Control).GetMethod("OnKeyPress", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { key });
				Assert.True(key.Handled);
			}
		}

		[Fact]
		public void WatchListShowsANameRowPerStockTxtFirst()
		{
			Process program = Quotes.Start("2411.txt", "7203\n6758\n");
			File.WriteAllText(Path.Combine(Path.GetDirectoryName(program.StartInfo.Arguments), "2411.lst"), "9999\n");
			try
			{
				// Each row reads time|name|price and mark|volume|R,G,B. Before any update only the
				// name is filled, and the rows come from 2411.txt even though 2411.lst sits beside
				// it.
				Assert.Equal("|6758 サンプル電機|||15,0,0\n|7203 サンプル自動車|||15,0,0\n", Quotes.Rows(program));
			}
			finally
			{
				program.Kill();
			}
			program = Quotes.Start("2411.lst", "6758\n");
			try
			{
				Assert.Equal("|6758 サンプル電機|||15,0,0\n", Quotes.Rows(program));
			}
			finally
			{
				program.Kill();
			}
		}

		[Fact]
		public void DollarOnColoursUpRowsGreenAndDownRowsRed()
		{
			Process program = Quotes.Start("2411.txt", "$ ON\n7203\n6758\n");
			try
			{
				Quotes.Rows(program);
				quotes.Set("7203", "出来高", 1521000);
				quotes.Set("6758", "出来高", 801000);
				// The volume column shows the rise since the first read: 1521000 - 1520000 = 1000
				// and 801000 - 800000 = 1000.
				string[] rows = Quotes.Rows(program).Split('\n');
				// Split leaves an empty string after the last newline, so only the first two rows
				// are sorted, since their order in the list is not fixed.
				Array.Sort(rows, 0, 2);
				Assert.Equal("10:15|6758 サンプル電機|3120 ↓|1000|79,0,0", rows[0]);
				Assert.Equal("10:15|7203 サンプル自動車|2514 ↑|1000|0,79,0", rows[1]);
			}
			finally
			{
				program.Kill();
			}
		}

		[Fact]
		public void FontMenuSetsTheListFontSize()
		{
			using (FormFinder form = new FormFinder())
			{
				foreach (string size in new string[] { "8", "9", "10", "11", "12", "14" })
				{
					((MenuItem)Quotes.Field(form, "menuItem" + size + "pt")).PerformClick();
					Assert.Equal(float.Parse(size), ((ListView)Quotes.Field(form, "listViewFinder")).Font.SizeInPoints);
				}
			}
		}
	}
}
