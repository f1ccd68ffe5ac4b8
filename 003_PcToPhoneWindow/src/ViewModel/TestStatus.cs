/*
 * Holds the application switches, read once in the constructor from the "config" section of an ini
 * file at a fixed path on the C: drive. If the file is absent, every field keeps its initial
 * value. Most keys turn a flag on only when set to "1", or turn off a flag that defaults to on
 * only when set to "0"; any other value leaves the default in place. Two keys have side effects
 * beyond this object: language changes the application language, and childmirror set to "0"
 * changes AppManager's runtime architecture.
 */
using ZalreFen.Multilanguage;
using PcToPhoneWindow.Common;
using System;
using System.IO;

namespace PcToPhoneWindow.ViewModel
{
	/// <summary>
	/// Every property is read-only and has no setter, so values are fixed after construction.
	/// </summary>
	public class TestStatus
	{
		private bool _ShowTestBlueList;
		/// <summary>
		/// Stays null unless the bluelist key has a value.
		/// </summary>
		private string[] _TestBlue;
		private bool _ShowHotKey;
		private bool _ShowEvritraTray;
		private string _EvritraTrayPath = "";
		private bool _EvritraAsyncScreen;
		private bool _EnableDiffNetTips;
		private string _SetLanguage = "";
		/// <summary>
		/// Starts true; the constructor only ever assigns true to it.
		/// </summary>
		private bool _CanDragWin = true;
		private double _MarginTop = 0;
		private bool _MSSetting = true;
		private bool _ShowEachOther;
		private bool _ShowSound;
		/// <summary>
		/// Defaults to true; the nof10 key set to "1" turns it off, so the key works in the
		/// opposite sense to its property.
		/// </summary>
		private bool _UseF10 = true;
		/// <summary>
		/// Read by LoginViewModel.TryPopOrConnectUser; the autoconn key set to "0" disables
		/// automatic connection.
		/// </summary>
		private bool _AutoConn = true;

		public bool ShowTestBlueList
		{
			get
			{ return _ShowTestBlueList; }
		}

		public string[] TestBlue
		{
			get
			{ return _TestBlue; }
		}

		public bool ShowHotKey
		{
			get
			{ return _ShowHotKey; }
		}

		public bool ShowEvritraTray
		{
			get
			{ return _ShowEvritraTray; }
		}

		public string EvritraTrayPath
		{
			get
			{ return _EvritraTrayPath; }
		}


		public bool EvritraAsyncScreen
		{
			get
			{ return _EvritraAsyncScreen; }
		}

		public bool EnableDiffNetTips
		{
			get
			{ return _EnableDiffNetTips; }
		}

		public string SetLanguage
		{
			get
			{ return _SetLanguage; }
		}

		public bool CanDragWin
		{
			get
			{ return _CanDragWin; }
		}

		public double MarginTop
		{
			get
			{ return _MarginTop; }
		}

		public bool MSSetting
		{
			get
			{ return _MSSetting; }
		}


		public bool ShowEachOther
		{
			get
			{ return _ShowEachOther; }
		}
		public bool ShowSound
		{
			get
			{ return _ShowSound; }
		}
		public bool UseF10
		{
			get
			{ return _UseF10; }
		}
		public bool AutoConn
		{
			get
			{ return _AutoConn; }
		}

		public TestStatus()
		{

			// With no config file, every read below is skipped.
			if (File.Exists("C:\\config.ini"))
			{
				string strblue = "";
				WndHelper.LocalConfigTryGet("bluelist", ref strblue, "C:\\config.ini", "config");
				if (!string.IsNullOrEmpty(strblue))
				{
					//蓝牙
					_ShowTestBlueList = true;
					// Splits on ';' without removing empty entries. Example: "a;b;" gives ["a",
					// "b", ""].
					string[] list = strblue.Split(';');
					_TestBlue = list;
				}

				string str1 = "";
				WndHelper.LocalConfigTryGet("lenovotray", ref str1, "C:\\config.ini", "config");
				if (!string.IsNullOrEmpty(str1))
				{
					if (str1 == "1")
					{
						string runpath = AppDomain.CurrentDomain.BaseDirectory;
						//状态栏
						_ShowEvritraTray = true;
						// Builds the helper path in the application's base directory, choosing the
						// 64-bit or 32-bit executable by the bitness of the operating system.
						_EvritraTrayPath = System.IO.Path.Combine(runpath, System.Environment.Is64BitOperatingSystem ? "ZalreFen.SubProc64.exe" : "ZalreFen.SubProc32.exe");
					}
				}

				string str2 = "";
				WndHelper.LocalConfigTryGet("hotkey", ref str2, "C:\\config.ini", "config");
				if (!string.IsNullOrEmpty(str2))
				{
					if (str2 == "1")
					{
						//快捷键
						_ShowHotKey = true;
					}
				}

				string asyncscreen = "";
				WndHelper.LocalConfigTryGet("asyncscreen", ref asyncscreen, "C:\\config.ini", "config");
				if (!string.IsNullOrWhiteSpace(asyncscreen))
				{
					// 有效
					if (asyncscreen == "1")
					{
						_EvritraAsyncScreen = true;
					}
				}

				string enablediffnet = "";
				WndHelper.LocalConfigTryGet("enablediffnet", ref enablediffnet, "C:\\config.ini", "config");
				if (!string.IsNullOrWhiteSpace(enablediffnet))
				{
					// 有效
					if (enablediffnet == "1")
					{
						_EnableDiffNetTips = true;
					}
				}
				string language = "";
				WndHelper.LocalConfigTryGet("language", ref language, "C:\\config.ini", "config");
				// Any non-blank value is passed unchanged to ChangeLanguage; nothing is stored in
				// this object.
				if (!string.IsNullOrWhiteSpace(language))
				{
					// 有效
					GlobalClass.ChangeLanguage(language);
				}

				string candragwin = "";
				WndHelper.LocalConfigTryGet("candragwin", ref candragwin, "C:\\config.ini", "config");
				if (!string.IsNullOrWhiteSpace(candragwin))
				{
					// 有效
					if (candragwin == "1")
					{
						_CanDragWin = true;
					}
				}

				string marginTop = "";
				WndHelper.LocalConfigTryGet("margintop", ref marginTop, "C:\\config.ini", "config");
				if (!string.IsNullOrWhiteSpace(marginTop))
				{
					// Parsed with the current culture. Example: "12.5" gives 12.5. If parsing
					// fails, TryParse sets _MarginTop to 0.
					double.TryParse(marginTop, out _MarginTop);
				}

				string on = "";
				WndHelper.LocalConfigTryGet("childmirror", ref on, "C:\\config.ini", "config");
				if (!string.IsNullOrWhiteSpace(on))
				{
					// 有效
					if (on == "0")
					{
						// Writes to the AppManager singleton during construction, so
						// AppManager.Instance must be usable when this object is created.
						AppManager.Instance.RunTimeArch = EmRunTimeArch.PInvokeDll;
					}
				}

				string ms = "";
				WndHelper.LocalConfigTryGet("mssetting", ref ms, "C:\\config.ini", "config");
				if (!string.IsNullOrWhiteSpace(ms))
				{
					// 有效
					if (ms == "0")
					{
						// Only "0" turns this off; any other value keeps the default true.
						_MSSetting = false;
					}
				}

				string ms2 = string.Empty;
				WndHelper.LocalConfigTryGet("showEachOther", ref ms2, "C:\\config.ini", "config");
				if (!string.IsNullOrWhiteSpace(ms2))
				{
					// 有效
					if (ms2 == "1")
					{
						_ShowEachOther = true;
					}
				}

				string ms3 = string.Empty;
				WndHelper.LocalConfigTryGet("showsound", ref ms3, "C:\\config.ini", "config");
				if (!string.IsNullOrWhiteSpace(ms3))
				{
					// 有效
					if (ms3 == "1")
					{
						_ShowSound = true;
					}
				}

				string ms4 = string.Empty;
				WndHelper.LocalConfigTryGet("nof10", ref ms4, "C:\\config.ini", "config");
				if (!string.IsNullOrWhiteSpace(ms4))
				{
					// 有效
					if (ms4 == "1")
					{
						_UseF10 = false;
					}
				}

				string ms6 = string.Empty;
				WndHelper.LocalConfigTryGet("autoconn", ref ms6, "C:\\config.ini", "config");
				if (!string.IsNullOrWhiteSpace(ms6))
				{
					// 有效
					if (ms6 == "0")
					{
						// Only "0" turns off automatic connection; a missing or other value keeps
						// it enabled.
						_AutoConn = false;
					}
				}


			}
		}
	}
}
