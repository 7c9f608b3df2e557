/*
 * Builds analytics events for screen navigation and ad display, and hands them to the core
 * application's event manager. Awake fills a shared header dictionary with environment, first
 * party, trial flag and screen resolution, and the public setters later overwrite single entries.
 * Every event item is built from that dictionary. Each SetCurrentScreen overload records the
 * previous screen and bumps the global screen counter. When a context is set, it also bumps a
 * per-context counter, then measures unscaled time since the last screen event or OnEnable. Events
 * are only queued while something subscribes to AnalyticsEvent.
 */
using System;
using System.Collections.Generic;
using RentaBex.CrossPromo.Plugin.Domain;
using AsmodeeNet.Foundation;
using UnityEngine;
using RentaBex.Common.Plugin.Utils;
using UnityEngine.Profiling;

namespace RentaBex.CrossPromo.Plugin.Manager
{
	public class AnalyticsManager : MonoBehaviour
	{
		private const string _debugModuleName = "AnalyticsManager";

		public event Action<AnalyticsItem> AnalyticsEvent;

		/// <summary>
		/// Member names are used verbatim as dictionary keys through Enum.GetName, so renaming a
		/// member changes the header key sent with every event.
		/// </summary>
		private enum Headers
		{
			playfab_id,
			first_party,
			environment,
			time_session,
			time_session_gameplay,
			is_trial,
			screen_resolution
		}

		public enum FirstParties
		{
			Steam,
			AppStore,
			GooglePlay,
			Asmodee,
		}

        public enum Environments
        {
            dev,
            test,
            prod
        }

		private string _context;

		public string Context 
		{
			get { return _context; }
			// Any assignment, even null or the same value, restarts the per-context screen count
			// at 1.
			set 
            { 
                _context = value;
				_screenCountContext = 1;
            }
		}
		private Dictionary<string, object> _headersDic = new Dictionary<string, object>();
		/// <summary>
		/// Start of timing for the current screen in unscaled seconds; OnEnable and every screen
		/// event reset it.
		/// </summary>
		private float _elapsedTime = -float.MaxValue;

		/// <summary>
		/// Screen last passed to SetCurrentScreen; it becomes ScreenPrevious of the next event and
		/// is the screen NavigateOnScreen reports again.
		/// </summary>
		string _screen = "not_applicable";

		/// <summary>
		/// Both counters start at 1 and are post-incremented, so the first event carries 1 and the
		/// next 2.
		/// </summary>
		private uint _screenCount = 1;
		private uint _screenCountContext = 1;
		
		/// <summary>
		/// Editor platforms count as dev and every player build as test; prod is only set through
		/// SetEnvironnement. Platforms other than iOS and Android fall back to Steam.
		/// </summary>
		void Awake()
        {
            if (Application.platform == RuntimePlatform.OSXEditor
                || Application.platform == RuntimePlatform.WindowsEditor)
            {
                SetEnvironnement(Environments.dev);
            }
            else
            {
                SetEnvironnement(Environments.test);
            }

            if (Application.platform == RuntimePlatform.IPhonePlayer)
			{
				SetFirstParty(FirstParties.AppStore);
			}
			else if (Application.platform == RuntimePlatform.Android)
			{
				SetFirstParty(FirstParties.GooglePlay);
			}
            else
            {
				SetFirstParty(FirstParties.Steam);
            }

            SetIsTrial(false);

			SetScreenResolution(Screen.currentResolution.width, Screen.currentResolution.height);
		}

		void OnEnable()
		{
			// Resetting here keeps time spent before enabling out of the first screen duration.
			_elapsedTime = Time.unscaledTime;
		}

		string GetHeaderName(Headers header)
		{
			return Enum.GetName(typeof(Headers), header);
		}

		public void SetPlayfabId(string id)
		{
			_headersDic[GetHeaderName(Headers.playfab_id)] = id;
		}

		public void SetFirstParty(FirstParties firstParty)
		{
			_headersDic[GetHeaderName(Headers.first_party)] = firstParty;
		}

		public void SetEnvironnement(Environments env)
		{
			_headersDic[GetHeaderName(Headers.environment)] = env;
		}

		public void SetTimeSession(float timeSession)
		{
			// Rounded to three decimals, e.g. 12.34567 becomes 12.346.
			_headersDic[GetHeaderName(Headers.time_session)] = (float)Math.Round(timeSession, 3);
		}

		public void SetTimeSessionGameplay(float timeSessionGameplay)
		{
			_headersDic[GetHeaderName(Headers.time_session_gameplay)] = (float)Math.Round(timeSessionGameplay, 3);
		}

		public void SetIsTrial(bool isTrial)
		{
			_headersDic[GetHeaderName(Headers.is_trial)] = isTrial;
		}

		public void SetScreenResolution(int w, int h)
		{
			// Stored as text, e.g. 1920 and 1080 become "1920x1080".
			_headersDic[GetHeaderName(Headers.screen_resolution)] = string.Format("{0}x{1}", w ,h);
		}

		/// <summary>
		/// Update analytics after a transition on the current screen
		/// </summary>
        public void NavigateOnScreen(string navigationAction, Product product)
        {
            // Passes the current screen as the new one, so previous and current match and the
            // event records an action within one screen.
            SetCurrentScreen(_screen, navigationAction, product);
        }

		/// <summary>
		/// Specify manually the current screen
		/// </summary>
        public void SetCurrentScreen(string currentScreen, string navigationAction, Product product = null)
        {
            // The item is seeded with the header dictionary as it stands at this call.
            var item = new AnalyticsScreenDisplayItem(_headersDic);
			
            item.ScreenPrevious = _screen;
            _screen = currentScreen;
            
            item.ScreenCurrent = currentScreen;
            item.ScreenPreviousNavAction = navigationAction;

			item.ScreenCount = _screenCount++;

			item.Product = product;
			item.ScreenCurrentSubscreen = string.Empty;
			item.ClickedCrosspromoTilePosXY = Vector2.zero;
            
            // With no context, the item's Context and ScreenCountContext are left unset and the
            // per-context counter does not advance.
            if (Context != null)
            {
                item.Context = Context;
                item.ScreenCountContext = _screenCountContext++;
            }

            // Last event at 10.0 s and now 13.4567 s gives 3.457; the reset that follows starts
            // timing the new screen.
            item.TimeScreenPreviousSec = (float)Math.Round(Time.unscaledTime - _elapsedTime, 3);
            _elapsedTime = Time.unscaledTime;

			AsmoLogger.Debug(_debugModuleName, item.MetricName + " Event", new System.Collections.Hashtable(item.ToDictionary()));

            QueueEvent(item);
		}

        /// <summary>
        /// Same steps as the overload above, but records the clicked tile position instead of
        /// Vector2.zero.
        /// </summary>
        public void SetCurrentScreen(string currentScreen, string navigationAction, Product product, Vector2 tilePos)
        {
			var item = new AnalyticsScreenDisplayItem(_headersDic);
			
			item.ScreenPrevious = _screen;
			_screen = currentScreen;
			
			item.ScreenCurrent = currentScreen;
			item.ScreenPreviousNavAction = navigationAction;
			
			item.ScreenCount = _screenCount++;
			
			item.Product = product;
			item.ScreenCurrentSubscreen = string.Empty;
			item.ClickedCrosspromoTilePosXY = tilePos;
			
			if (Context != null)
			{
				item.Context = Context;
				item.ScreenCountContext = _screenCountContext++;
			}
			
			item.TimeScreenPreviousSec = (float)Math.Round(Time.unscaledTime - _elapsedTime, 3);
			_elapsedTime = Time.unscaledTime;
			
			AsmoLogger.Debug(_debugModuleName, item.MetricName + " Event", new System.Collections.Hashtable(item.ToDictionary()));
			
			QueueEvent(item);
		}

		/// <summary>
		/// Specify manually the current screen and the subscreen
		/// </summary>
		public void SetCurrentScreen(string currentScreen, string navigationAction, string screenCurrentSubscreen)
		{
			var item = new AnalyticsScreenDisplayItem(_headersDic);
			
			item.ScreenPrevious = _screen;
			_screen = currentScreen;
			
			item.ScreenCurrent = currentScreen;
			item.ScreenPreviousNavAction = navigationAction;
			
			item.ScreenCount = _screenCount++;

			// This overload never attaches a product.
			item.Product = null;
			item.ScreenCurrentSubscreen = screenCurrentSubscreen;

			item.ClickedCrosspromoTilePosXY = Vector2.zero;
			
			if (Context != null)
			{
				item.Context = Context;
				item.ScreenCountContext = _screenCountContext++;
			}
			
			item.TimeScreenPreviousSec = (float)Math.Round(Time.unscaledTime - _elapsedTime, 3);
			_elapsedTime = Time.unscaledTime;
			
			AsmoLogger.Debug(_debugModuleName, item.MetricName + " Event", new System.Collections.Hashtable(item.ToDictionary()));
			
            QueueEvent(item);
		}

        /// <summary>
        /// Track events for Ad
        /// </summary>
        /// <param name="adType">Ad type.</param>
        /// <param name="isSkippable">Is skippable.</param>
        /// <param name="isSkipped">Is skipped.</param>
        /// <param name="duration">Duration.</param>
        public void TrackAdDisplay(AnalyticsAdDisplayItem.AdTypes adType, bool isSkippable, bool isSkipped, float duration)
        {
            // Ad events carry only headers and ad data; they leave screen, counters and timing
            // untouched.
            var item = new AnalyticsAdDisplayItem(_headersDic);
            item.AdType = adType;
            item.IsSkippable = isSkippable;
            item.IsSkipped = isSkipped;
            item.Time = duration;

            AsmoLogger.Debug(_debugModuleName, item.MetricName + " Event", new System.Collections.Hashtable(item.ToDictionary()));

            QueueEvent(item);
        }

        void QueueEvent(AnalyticsItem item)
        {
            // Without subscribers the item is discarded; otherwise delivery goes through the core
            // event manager's queue rather than invoking the event directly.
            if (AnalyticsEvent != null)
            {
                CoreApplication.Instance.EventManager.QueueEvent(
                    AnalyticsEvent,
                    item);
            }
        }
	}
}
