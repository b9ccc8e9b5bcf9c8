using System;
using UnityEngine;

//IT shouldn't be changed to reduce accidental modification and bugs.
//If this value needs to be changed, it should be done with extreme caution.
#pragma warning disable SL0002 // Save Data Version should not be changed
namespace EVROLIN.Save
{
	/// <summary>
	/// First implementation of <see cref="SaveDataSingleton{T}"/> because Settings are saved and loaded starting the game
	/// since players can set it from the main menu, without playing the actual game.
	///
	/// So this implementation use the <see cref="SaveSystemManager.SaveGameSettings"/> and <see cref="SaveSystemManager.LoadGameSettings"/>
	/// functions that are designed for singleton inheritance.
	///
	/// It initialize in the <see cref="SaveSystemManager"/> normal workflow.
	/// </summary>
	[Serializable]
	public class GameSettings : SaveDataSingleton<GameSettings>
	{
		[Serializable]
		public class Cheats
		{
			//Used to enable/disable cheats at runtime
			public bool cheatsActive = false;
			//Encounter
			public bool disableAllEncounters;
			//Map
			public bool showAllMap;
			//DebugCardEffect (CardPlayer)
			public bool cardEffectDebugger;
			public bool logCardEffects;
		}
#if UNITY_EDITOR || DEBUG
		public Cheats cheats = new Cheats();
#endif

		public bool showWarningInTheGameToolbar;
		public Vector2Int fullScreenResolution;
		public Vector2Int windowedResolution;
		public string userMail;

		public FullScreenMode fullScreenMode = FullScreenMode.FullScreenWindow;
		public int qualityLevel = -1;
		public int targetFps = 45;
		public bool graphicsStateCaptureEnabled = true;

		protected override bool CheckBuildNumber
		{
			get	{ return false;	}
		}

		public Vector2Int GetSavedResolution()
		{
			return fullScreenMode == FullScreenMode.Windowed ? windowedResolution : fullScreenResolution;
		}
		public Vector2Int GetSavedResolution(bool fullScreen)
		{
			return !fullScreen ? windowedResolution : fullScreenResolution; 
		}
		protected override void OnBeforeSave()
		{
			base.OnBeforeSave();

			if (SupportResolutionChange())//Some platforms such as consoles don't allow resolution change
			{
				//Store resolution
				fullScreenMode = Screen.fullScreenMode;
				if (fullScreenMode != FullScreenMode.Windowed)
				{
					fullScreenResolution = new Vector2Int(Screen.width, Screen.height);
				}
				else
				{
					windowedResolution = new Vector2Int(Screen.width, Screen.height);
				}
			}

			qualityLevel = QualitySettings.GetQualityLevel();
			targetFps = Application.targetFrameRate;
		}

		protected override void OnPostLoad()
		{
			base.OnPostLoad();

			if (fullScreenResolution == Vector2Int.zero)
				fullScreenResolution = new Vector2Int(Screen.width, Screen.height);
			if (windowedResolution == Vector2Int.zero)
				windowedResolution = new Vector2Int(Screen.width, Screen.height);
			if (qualityLevel < 0)
				qualityLevel = QualitySettings.GetQualityLevel();
			if (targetFps <= 0)
				targetFps = 45;
		}
		public static bool SupportResolutionChange()
		{
			return Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.LinuxPlayer;
		}
	}
}
#pragma warning restore SL0002 // Save Data Version should not be changed
