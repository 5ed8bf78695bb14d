/*
 * Calls FormFinder's private OpenCheckList on a temporary list file and flattens the returned
 * entries to code:lot pairs, followed by the form's linecolor flag, so each case is one string
 * comparison.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using Xunit;

namespace Cytelin.Tests
{
	public class OpenCheckListTest
	{
		static string Entries(string list, bool regist)
		{
			string path = Path.GetTempFileName();
			File.WriteAllText(path, list);
			using (FormFinder form = new FormFinder())
			{
				ArrayList entries = (ArrayList)typeof(FormFinder).GetMethod("OpenCheckList", BindingFlags.NonPublic | BindingFlags.Instance)
					.Invoke(form, new object[] { path, regist });
				string text = "";
				foreach (object entry in entries)
				{
					text += Quotes.Field(entry, "stockcode") + ":" + Quotes.Field(entry, "lot") + " ";
				}
				return text + Quotes.Field(form, "linecolor");
			}
		}

		[Fact]
		public void TxtListTakesTheLotOnlyAfterACommentLine()
		{
			// Before the ' line every entry gets lot 10. After it, a lot given after a colon,
			// comma or spaces is kept, 3333 without one falls back to 10, and the blank line adds
			// nothing.
			Assert.Equal("1111:10 2222:7 3333:10 4444:3 5555:4 6666:2 False", Entries("1111 5\n$ OFF\n'\n2222:7\n3333\n\n4444,3\n5555, 4\n6666  2\n", true));
			Assert.Equal("1111:10 2222:10 True", Entries("1111 5\n$ ON\n2222,7\n", true));
			Assert.Equal("True", Entries("$,  ON\n", true));
		}

		[Fact]
		public void LstListIsCutAfterTenEntriesWithLotTen()
		{
			// Eleven entries give ten, each with lot 10 despite the 7 written beside it.
			Assert.Equal("1:10 2:10 3:10 4:10 5:10 6:10 7:10 8:10 9:10 10:10 False",
				Entries("#\n1 7\n2 7\n3 7\n4 7\n5 7\n6 7\n7 7\n8 7\n9 7\n10 7\n11 7\n", false));
		}
	}
}
