/*
 * Shows a list of stock volume jumps as they are detected. On load it reads a watch list from a
 * text file next to the executable. It then builds one StockWatch per listed code on a shared task
 * object and subscribes to each watcher's event. Every event inserts a row at the top of the list
 * view. The list file can also turn on coloured rows, and a context menu changes the list's font
 * size.
 */
using System;
using System.Drawing;
using System.IO;
using System.Collections;
using System.Windows.Forms;
using Cytelin.CyveTroUnit;

namespace Cytelin
{
	public class FormFinder : System.Windows.Forms.Form
	{
		private System.Windows.Forms.ListView listViewFinder;
		private System.Windows.Forms.ColumnHeader columnHeaderTime;
		private System.Windows.Forms.ColumnHeader columnHeaderName;
		private System.Windows.Forms.ColumnHeader columnHeaderTick;
		private System.Windows.Forms.ColumnHeader columnHeaderVolume;
		private System.Windows.Forms.ContextMenu contextMenuFinder;
		private System.Windows.Forms.MenuItem menuItem8pt;
		private System.Windows.Forms.MenuItem menuItem9pt;
		private System.Windows.Forms.MenuItem menuItem10pt;
		private System.Windows.Forms.MenuItem menuItem11pt;
		private System.Windows.Forms.MenuItem menuItem12pt;
		private System.Windows.Forms.MenuItem menuItem14pt;
		/// <summary>
		/// 必要なデザイナ変数です。
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Keeps every StockWatch created at load referenced for the life of the form.
		/// </summary>
		private ArrayList stockWatch = new ArrayList ();

		/// <summary>
		/// One task object shared by all watchers; it is created only when a list file was read.
		/// </summary>
		private CyveTroUnitTask taskMain;

		public FormFinder()
		{
			//
			// Windows フォーム デザイナ サポートに必要です。
			//
			InitializeComponent();
		}

		/// <summary>
		/// 使用されているリソースに後処理を実行します。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if ( components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows フォーム デザイナで生成されたコード
		/// <summary>
		/// デザイナ サポートに必要なメソッドです。
		/// このメソッドの内容を
		/// コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(FormFinder));
			this.listViewFinder = new System.Windows.Forms.ListView();
			this.columnHeaderTime = new System.Windows.Forms.ColumnHeader();
			this.columnHeaderName = new System.Windows.Forms.ColumnHeader();
			this.columnHeaderTick = new System.Windows.Forms.ColumnHeader();
			this.columnHeaderVolume = new System.Windows.Forms.ColumnHeader();
			this.contextMenuFinder = new System.Windows.Forms.ContextMenu();
			this.menuItem8pt = new System.Windows.Forms.MenuItem();
			this.menuItem9pt = new System.Windows.Forms.MenuItem();
			this.menuItem10pt = new System.Windows.Forms.MenuItem();
			this.menuItem11pt = new System.Windows.Forms.MenuItem();
			this.menuItem12pt = new System.Windows.Forms.MenuItem();
			this.menuItem14pt = new System.Windows.Forms.MenuItem();
			this.SuspendLayout();
			// 
			// listViewFinder
			// 
			this.listViewFinder.AllowColumnReorder = true;
			this.listViewFinder.BackColor = System.Drawing.Color.FromArgb(((System.Byte)(15)), ((System.Byte)(0)), ((System.Byte)(0)));
			this.listViewFinder.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																							  this.columnHeaderTime,
																							  this.columnHeaderName,
																							  this.columnHeaderTick,
																							  this.columnHeaderVolume});
			this.listViewFinder.ContextMenu = this.contextMenuFinder;
			this.listViewFinder.Dock = System.Windows.Forms.DockStyle.Fill;
			this.listViewFinder.Font = new System.Drawing.Font("MS UI Gothic", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(128)));
			this.listViewFinder.ForeColor = System.Drawing.Color.FromArgb(((System.Byte)(203)), ((System.Byte)(203)), ((System.Byte)(153)));
			this.listViewFinder.FullRowSelect = true;
			this.listViewFinder.GridLines = true;
			this.listViewFinder.Location = new System.Drawing.Point(0, 0);
			this.listViewFinder.MultiSelect = false;
			this.listViewFinder.Name = "listViewFinder";
			this.listViewFinder.Size = new System.Drawing.Size(312, 153);
			this.listViewFinder.TabIndex = 0;
			this.listViewFinder.View = System.Windows.Forms.View.Details;
			// 
			// columnHeaderTime
			// 
			this.columnHeaderTime.Text = "時刻";
			this.columnHeaderTime.Width = 40;
			// 
			// columnHeaderName
			// 
			this.columnHeaderName.Text = "銘柄";
			this.columnHeaderName.Width = 128;
			// 
			// columnHeaderTick
			// 
			this.columnHeaderTick.Text = "約定値";
			this.columnHeaderTick.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			this.columnHeaderTick.Width = 64;
			// 
			// columnHeaderVolume
			// 
			this.columnHeaderVolume.Text = "出来高";
			this.columnHeaderVolume.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			this.columnHeaderVolume.Width = 64;
			// 
			// contextMenuFinder
			// 
			this.contextMenuFinder.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																							   this.menuItem8pt,
																							   this.menuItem9pt,
																							   this.menuItem10pt,
																							   this.menuItem11pt,
																							   this.menuItem12pt,
																							   this.menuItem14pt});
			// 
			// menuItem8pt
			// 
			this.menuItem8pt.Index = 0;
			this.menuItem8pt.Text = "8 pt";
			this.menuItem8pt.Click += new System.EventHandler(this.menuItem8pt_Click);
			// 
			// menuItem9pt
			// 
			this.menuItem9pt.Index = 1;
			this.menuItem9pt.Text = "9 pt";
			this.menuItem9pt.Click += new System.EventHandler(this.menuItem9pt_Click);
			// 
			// menuItem10pt
			// 
			this.menuItem10pt.Index = 2;
			this.menuItem10pt.Text = "10 pt";
			this.menuItem10pt.Click += new System.EventHandler(this.menuItem10pt_Click);
			// 
			// menuItem11pt
			// 
			this.menuItem11pt.Index = 3;
			this.menuItem11pt.Text = "11 pt";
			this.menuItem11pt.Click += new System.EventHandler(this.menuItem11pt_Click);
			// 
			// menuItem12pt
			// 
			this.menuItem12pt.Index = 4;
			this.menuItem12pt.Text = "12 pt";
			this.menuItem12pt.Click += new System.EventHandler(this.menuItem12pt_Click);
			// 
			// menuItem14pt
			// 
			this.menuItem14pt.Index = 5;
			this.menuItem14pt.Text = "14 pt";
			this.menuItem14pt.Click += new System.EventHandler(this.menuItem14pt_Click);
			// 
			// FormFinder
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 12);
			this.ClientSize = new System.Drawing.Size(312, 153);
			this.Controls.Add(this.listViewFinder);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "FormFinder";
			this.Text = "大人買検知機";
			this.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.FormFinder_KeyPress);
			this.Load += new System.EventHandler(this.FormFinder_Load);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// アプリケーションのメイン エントリ ポイントです。
		/// </summary>
		[STAThread]
		static void Main() 
		{
			Application.Run(new FormFinder());
		}

		/// <summary>
		/// One parsed list entry: the code passed to StockWatch and its lot multiplier, which
		/// defaults to 10.
		/// </summary>
		private struct CheckList
		{
			public string stockcode;
			public int lot;
		}

		private void FormFinder_Load(object sender, System.EventArgs e)
		{
			ArrayList checkList;
			string fname;
			
			// The .txt list is tried first with regist true, which allows per-line lots and has no
			// entry cap. OpenCheckList returns null only when the file is absent, and only then is
			// the .lst file read with those limits.
			fname = Application.StartupPath + Path.DirectorySeparatorChar + "2411.txt";
			checkList = OpenCheckList (fname, true);

			if (checkList == null)
			{
				fname = Application.StartupPath + Path.DirectorySeparatorChar + "2411.lst";
				checkList = OpenCheckList (fname, false);
			}

			if (checkList != null)
			{
				taskMain = new CyveTroUnitTask ();
			
				foreach (CheckList l in checkList)
				{
					try
					{
						StockWatch sw = new StockWatch (taskMain, l.stockcode, l.lot);

						sw.FindBlockTrade += new StockWatch.StockWatchEventHandler (sw_FindBlockTrade);
						stockWatch.Add (sw);

						// Setup raises the event once with only the name filled in, so each
						// watched stock gets an initial row.
						sw.Setup ();
					}
					catch (CyveTroRequestFailedException)
					{
						// A failed request for a code shows an error naming that code and closes
						// the form.
						string msg;

						msg = "銘柄が存在しません。 (" + l.stockcode + ")";
						MessageBox.Show(this,
						                msg,
										this.Text,
										MessageBoxButtons.OK,
										MessageBoxIcon.Error,
										MessageBoxDefaultButton.Button1);
						this.Close();
					}
				}
			}
		}
		private void menuItem8pt_Click(object sender, System.EventArgs e)
		{
			// Grid lines are switched off around the font change and back on. The other size
			// handlers repeat this, differing only in point size.
			listViewFinder.GridLines = false;
			listViewFinder.Font = new Font (listViewFinder.Font.FontFamily, 8, listViewFinder.Font.Style);
			listViewFinder.GridLines = true;
		}

		private void menuItem9pt_Click(object sender, System.EventArgs e)
		{
			listViewFinder.GridLines = false;
			listViewFinder.Font = new Font (listViewFinder.Font.FontFamily, 9, listViewFinder.Font.Style);
			listViewFinder.GridLines = true;
		}

		private void menuItem10pt_Click(object sender, System.EventArgs e)
		{
			listViewFinder.GridLines = false;
			listViewFinder.Font = new Font (listViewFinder.Font.FontFamily, 10, listViewFinder.Font.Style);
			listViewFinder.GridLines = true;
		}

		private void menuItem11pt_Click(object sender, System.EventArgs e)
		{
			listViewFinder.GridLines = false;
			listViewFinder.Font = new Font (listViewFinder.Font.FontFamily, 11, listViewFinder.Font.Style);
			listViewFinder.GridLines = true;
		}

		private void menuItem12pt_Click(object sender, System.EventArgs e)
		{
			listViewFinder.GridLines = false;
			listViewFinder.Font = new Font (listViewFinder.Font.FontFamily, 12, listViewFinder.Font.Style);
			listViewFinder.GridLines = true;
		}

		private void menuItem14pt_Click(object sender, System.EventArgs e)
		{
			listViewFinder.GridLines = false;
			listViewFinder.Font = new Font (listViewFinder.Font.FontFamily, 14, listViewFinder.Font.Style);
			listViewFinder.GridLines = true;
		}

		private void FormFinder_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
		{
			// Marks every key press reaching the form as handled.
			e.Handled = true;
		}

		/// <summary>
		/// Set by a '$' line whose second token is ON and never reset here, so later list reads
		/// cannot turn it off.
		/// </summary>
		private bool linecolor = false;

		private void sw_FindBlockTrade(object sender, StockWatchEventArgs e)
		{
			listViewFinder.BeginUpdate ();

			// Inserting at index 0 keeps the newest row on top. Subitems must follow the column
			// order: time, name, tick, volume.
			ListViewItem item = listViewFinder.Items.Insert (0, e.time);
			item.SubItems.Add (e.name);
			item.SubItems.Add (e.tick);
			item.SubItems.Add (e.volume);
			// Only the ↑ and ↓ marks get green or red backgrounds. Any other mark, including the
			// empty one from Setup, keeps the list's colour.
			if (linecolor)
			{
				switch (e.mark)
				{
					case "↑":
						item.BackColor = Color.FromArgb (0, 79, 0);
						break;
					case "↓":
						item.BackColor = Color.FromArgb (79, 0, 0);
						break;
				}
			}
			
			listViewFinder.EndUpdate ();
		}

		/// <summary>
		/// Returns null only when the file does not exist; otherwise it returns a list, possibly
		/// empty. Empty lines are skipped. Lines starting with '$' may set linecolor, lines
		/// starting with '#' or a quote set owner, and all other lines are entries split on space,
		/// comma or colon.
		/// </summary>
		private ArrayList OpenCheckList (string fname, bool regist)
		{
			ArrayList checkList = null;
			
			if (File.Exists (fname))
			{
				// Becomes true at the first '#' or quote line. From then on, in .txt mode, a
				// second token on an entry line is read as its lot.
				bool owner = false;
				StreamReader sr = new StreamReader (fname);
								
				checkList = new ArrayList ();
				
				string strLine;
				using (sr)
				while ((strLine = sr.ReadLine ()) != null)
				{
					if (strLine.Length > 0)
					{
						if ((strLine[0] != '$') && (strLine[0] != '#') && (strLine[0] != '\''))
						{
							// Example: "7203,5" gives code 7203 with lot 5 only when regist is
							// true and a '#' or quote line came earlier; otherwise the lot is 10.
							string[] spLine = strLine.Split (new char[] { ' ', ',', ':' }, StringSplitOptions.RemoveEmptyEntries);
						
							if (spLine.Length == 1)
							{
								CheckList lines;

								lines.stockcode = spLine[0];
								lines.lot = 10;

								checkList.Add (lines);
							}
							else if (spLine.Length >= 2)
							{
								CheckList lines;

								lines.stockcode = spLine[0];
								if (regist && owner)
								{
									lines.lot = Convert.ToInt32 (spLine[1]);
								}
								else
								{
									lines.lot = 10;
								}

								checkList.Add (lines);
							}
							
							// For the .lst file, reading stops once 10 entries are collected.
							if ((!regist) && (checkList.Count >= 10))
							{
								break;
							}
						}
						else if (strLine[0] == '$')
						{
							string[] spLine = strLine.Split (new char[] { ' ', ',', ':' }, StringSplitOptions.RemoveEmptyEntries);
							
							if ((spLine.Length >= 2) && (spLine[1] == "ON"))
							{
								linecolor = true;
							}
						}
						else
						{
							owner = true;
						}
					}
				}
			}

			return checkList;
		}
	}
}
