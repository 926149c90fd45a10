using UnityEngine;

/// <summary>
/// Empty behaviour with no fields; it does nothing in the scene.
/// </summary>
public class CoupledTanks2 : MonoBehaviour {

    // Start is called before the first frame update
    void Start() {
        
    }

    // Update is called once per frame
    void Update() {
        
    }
}
