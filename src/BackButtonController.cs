using UnityEngine;

/// <summary>
/// This component has no behaviour and attaching it has no effect.
/// </summary>
public class BackButtonController : MonoBehaviour {
	// Use this for initialization
	void Start () {
		
	}
	
	// Update is called once per frame
	void Update () {
		
	}
}
