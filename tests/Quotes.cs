using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cytelin.Tests
{
	/// <summary>
	/// One test's quotes file for the RSS stand-in of stubs/, which RSS_FILE points at.
	/// </summary>
	sealed class Quotes
	{
		readonly string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
		readonly SortedList values = new SortedList();

		public Quotes()
		{
			Environment.SetEnvironmentVariable("RSS_FILE", path);
		}

		public void Stock(string code, string name, int unit, int volume, string price, string mark)
		{
			values[code + " 銘柄コード"] = code;
			values[code + " 銘柄名称"] = name;
			if (unit > 0)
			{
				values[code + " 単位株数"] = unit.ToString();
			}
			values[code + " 更新時刻"] = "10:15";
			values[code + " 現在値"] = price;
			values[code + " 現在値ティック"] = mark;
			Set(code, "出来高", volume);
		}

		public void Set(string code, string item, object value)
		{
			values[code + " " + item] = value.ToString();
			StringBuilder text = new StringBuilder();
			foreach (DictionaryEntry entry in values)
			{
				text.Append(entry.Key + " " + entry.Value + "\n");
			}
			File.WriteAllText(path, text.ToString());
		}

		/// <summary>
		/// Handles the window messages, among them the posted Advise events, until done or the time is up.
		/// </summary>
		public static void Pump(Func<bool> done, int milliseconds)
		{
			for (int waited = 0; waited < milliseconds && !done(); waited += 20)
			{
				Application.DoEvents();
				Thread.Sleep(20);
			}
		}

		public static object Field(object target, string name)
		{
			return target.GetType().GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
		}

		/// <summary>
		/// The rows of the list in the program that Start runs, once the quotes have settled.
		/// </summary>
		public static string Rows(Process program)
		{
			Thread.Sleep(1000);
			program.StandardInput.WriteLine();
			StringBuilder rows = new StringBuilder();
			string row;
			while (!String.IsNullOrEmpty(row = program.StandardOutput.ReadLine()))
			{
				rows.Append(row + "\n");
			}
			return rows.ToString();
		}

		/// <summary>
		/// Runs Main below in a copy of the test folder that holds the watch list, since FormFinder
		/// reads it beside the running program.
		/// </summary>
		public static Process Start(string listName, string list)
		{
			string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			string here = Path.GetDirectoryName(typeof(Quotes).Assembly.Location);
			foreach (string file in Directory.GetFiles(here))
			{
				File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
			}
			File.WriteAllText(Path.Combine(folder, listName), list);
			ProcessStartInfo start = new ProcessStartInfo("mono", Path.Combine(folder, "Cytelin.Tests.exe"));
			start.UseShellExecute = false;
			start.RedirectStandardInput = true;
			start.RedirectStandardOutput = true;
			start.StandardOutputEncoding = Encoding.UTF8;
			return Process.Start(start);
		}

		[STAThread]
		static void Main()
		{
			FormFinder form = new FormFinder();
			form.Show();
			ListView list = (ListView)Field(form, "listViewFinder");
			while (Console.ReadLine() != null)
			{
				Pump(delegate { return false; }, 500);
				foreach (ListViewItem item in list.Items)
				{
					Console.WriteLine(item.Text + "|" + item.SubItems[1].Text + "|" + item.SubItems[2].Text + "|" + item.SubItems[3].Text
						+ "|" + item.BackColor.R + "," + item.BackColor.G + "," + item.BackColor.B);
				}
				Console.WriteLine();
			}
		}
	}
}
