using UnityEngine;

public class PuzzleAnimation : MonoBehaviour
{
	public AnimationType animationType;

	public bool enableAnimation;

	public GameObject room;



	// Awake is called when the script instance is being loaded.
	void Awake()
    {
        
    }

	// Start is called before the first frame update
	void Start()
	{
        
	}

    // Update is called once per frame
    void Update()
    {
        
    }

    public void AnimateColor()
    {
        // Picks a random hue, saturation and value each call.
        Color wallColor = Random.ColorHSV();

        AnimateColor(wallColor);
    }

    public void AnimateColor(Color wallColor)
    {
        // Reading .material gives this renderer its own material instance, so only this room
        // changes; the shader must expose a "_wallColor" property.
        room.GetComponent<MeshRenderer>().material.SetColor("_wallColor", wallColor);
    }
}
