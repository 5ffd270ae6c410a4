using UnityEngine;

using Unity.Netcode;

public class Environment : MonoBehaviour
{
	public static Environment environment;

	/// <summary>
	/// Keeps the first instance alive across scene loads and destroys any later copy, so only one
	/// Environment exists.
	/// </summary>
	void Awake()
	{
		if (environment == null) {
			DontDestroyOnLoad (gameObject);
			environment = this;
		} else if (environment != this) {
			Destroy (gameObject);
		}
	}

	// Start is called before the first frame update
	void Start () {}

	// Update is called once per frame
	void Update () {}
}
