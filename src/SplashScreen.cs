/*
 * Loads the gameplay scene in the background from the first frame, but holds activation until at
 * least SPLASHTIME_MIN_TIME_SEC of frame time has passed. At that point it initializes analytics,
 * logs an app-boot event and lets the loaded scene activate.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class SplashScreen : MonoBehaviour
{
    public float SPLASHTIME_MIN_TIME_SEC = 2;
    private float splashTime;
    AsyncOperation async;
    bool once;



    // Use this for initialization
    void Start ()
    {
        async = SceneManager.LoadSceneAsync("Gameplay");
        // With activation disallowed, Unity keeps the loaded scene from activating until this is
        // set true.
        async.allowSceneActivation = false;
        splashTime = 0;
        once = true;
    }
	
	// Update is called once per frame
	void Update ()
    {
        splashTime += Time.deltaTime;
        // once keeps this block to a single run while Update keeps ticking; with the default 2 s
        // at 60 fps it fires on about the 120th frame.
        if (splashTime >= SPLASHTIME_MIN_TIME_SEC && once )
        {
            once = false;

            AmplitudeManager.Initialize();

            AmplitudeAppBootEvent appBootEvent = new AmplitudeAppBootEvent();
            appBootEvent.LogEvent();

            async.allowSceneActivation = true;

        }
    }
}
