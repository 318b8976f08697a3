using System;
using UnityEngine;

public class DomobAndroid
{
    /// <summary>
    /// The position of each member is the int sent to the Java side, so reordering or inserting
    /// members changes which size is requested.
    /// </summary>
    public enum BannerSize
    {
        INLINE_SIZE_320X50,
        INLINE_SIZE_300X250,
        INLINE_SIZE_600X94,
        INLINE_SIZE_600X500,
        INLINE_SIZE_728X90,
    }

    public enum DomobInterstitialAdSize
    {
        INTERSITIAL_SIZE_300X250,
        INTERSITIAL_SIZE_600X500,
        INTERSITIAL_SIZE_FULL_SCREEN
    }

    private static AndroidJavaClass pluginClass;

    /// <summary>
    /// Inits the plugin with pub identifier.
    /// </summary>
    /// <param name="pubId">Pub identifier.</param>
    static public void init(string pubId)
    {
        if (Application.platform != RuntimePlatform.Android) {
            return;
        }

        // Repeated init calls reuse the same Java class, but Init is still called each time.
        if (pluginClass == null) {
            pluginClass = new AndroidJavaClass("com.fenverix.Domob");
        }

        pluginClass.CallStatic("Init", pubId);
    }

    /// <summary>
    /// Creates the banner.
    /// </summary>
    /// <param name="type">Type. banner size</param>
    /// <param name="leftMargin">Left margin. in pixel</param>
    /// <param name="topMargin">Top margin. in pixel</param>
    static public void createBanner(BannerSize type, float leftMargin, float topMargin)
    {
        if (Application.platform != RuntimePlatform.Android) {
            return;
        }

        // Requires init to have run first, since pluginClass is only assigned there. The margins
        // are truncated toward zero, so 10.9 becomes 10.
        pluginClass.CallStatic("CreateBanner", (int)type, (int)leftMargin, (int)topMargin);
    }

    /// <summary>
    /// Destroies the banner.
    /// </summary>
    static public void destroyBanner()
    {
        if (Application.platform != RuntimePlatform.Android) {
            return;
        }

        pluginClass.CallStatic("DestroyBanner");
    }
    /// <summary>
    /// Hides the banner.
    /// </summary>
    /// <param name="shouldHide">If set to <c>true</c> should hide.</param>
    static public void hideBanner(bool shouldHide)
    {
        if (Application.platform != RuntimePlatform.Android) {
            return;
        }

        pluginClass.CallStatic("HideBanner", shouldHide);
    }

    static public float getScreenDensity()
    {
        // Gives the scale against 160 dpi, so 320 dpi yields 2.0. Unlike the other members, this
        // runs on every platform.
        return Screen.dpi / 160.0f;
    }
}
