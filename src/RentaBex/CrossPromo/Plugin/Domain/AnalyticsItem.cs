/*
 * Analytics events are built by constructing an item with the shared header values, setting its
 * public fields, then calling ToDictionary. The base class keeps its own copy of the headers and
 * returns a fresh copy on each call. Each subclass starts from that copy, adds its fields under
 * fixed metric keys and names its event kind through MetricName, so the result can be changed
 * without touching the item or the caller's headers.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RentaBex.CrossPromo.Plugin.Domain
{
    /// <summary>
    /// One analytics event: a copy of the header values taken when the item is made, plus the fields of the
    /// event kind, all flattened by ToDictionary under their metric key names.
    /// </summary>
    public abstract class AnalyticsItem
    {
        private readonly Dictionary<string, object> headers;

        protected AnalyticsItem(Dictionary<string, object> headers)
        {
            // Copied so that later changes to the caller's dictionary do not reach this item; a
            // null argument makes the Dictionary copy constructor throw ArgumentNullException.
            this.headers = new Dictionary<string, object>(headers);
        }

        public abstract string MetricName { get; }

        public virtual Dictionary<string, object> ToDictionary()
        {
            // A new dictionary on each call. A header that shares a key with a subclass field,
            // such as context, is overwritten by that field's value.
            return new Dictionary<string, object>(headers);
        }
    }

    public class AnalyticsScreenDisplayItem : AnalyticsItem
    {
        public string ScreenPrevious;
        public string ScreenCurrent;
        public uint ScreenCount;
        public string ScreenPreviousNavAction;
        public float TimeScreenPreviousSec;
        public string Context;
        public uint ScreenCountContext;
        public Product Product;
        public string ScreenCurrentSubscreen;
        public Vector2 ClickedCrosspromoTilePosXY;

        public AnalyticsScreenDisplayItem(Dictionary<string, object> headers) : base(headers)
        {
        }

        public override string MetricName => "SCREEN_DISPLAY";

        public override Dictionary<string, object> ToDictionary()
        {
            Dictionary<string, object> values = base.ToDictionary();
            values["screen_previous"] = ScreenPrevious;
            values["screen_current"] = ScreenCurrent;
            values["screen_count"] = ScreenCount;
            values["screen_previous_nav_action"] = ScreenPreviousNavAction;
            values["time_screen_previous_sec"] = TimeScreenPreviousSec;
            values["context"] = Context;
            values["screen_count_context"] = ScreenCountContext;
            // A missing product still writes the key, with a null value.
            values["product_name"] = Product != null ? Product.name : null;
            values["screen_current_subscreen"] = ScreenCurrentSubscreen;
            // The two coordinates are joined with a hyphen, so a tile at (2, 3) gives 2-3 and the
            // default vector gives 0-0; fractional values use the current culture's decimal
            // separator.
            values["clicked_crosspromo_tile_position_xy"] = string.Format("{0}-{1}", ClickedCrosspromoTilePosXY.x, ClickedCrosspromoTilePosXY.y);
            return values;
        }
    }

    public class AnalyticsAdDisplayItem : AnalyticsItem
    {
        public enum AdTypes
        {
            Interstitial,
            Banner,
            Video
        }

        public AdTypes AdType;
        public bool IsSkippable;
        public bool IsSkipped;
        public float Time;

        public AnalyticsAdDisplayItem(Dictionary<string, object> headers) : base(headers)
        {
        }

        public override string MetricName => "AD_DISPLAY";

        public override Dictionary<string, object> ToDictionary()
        {
            Dictionary<string, object> values = base.ToDictionary();
            // Sent as the enum's name, for example Video, not as its number.
            values["ad_type"] = AdType.ToString();
            values["is_skippable"] = IsSkippable;
            values["is_skipped"] = IsSkipped;
            values["time"] = Time;
            return values;
        }
    }
}
