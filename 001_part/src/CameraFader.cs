/*
 * Component whose only content is an Animator field assigned in the Inspector.
 */
using UnityEngine;

public class CameraFader : MonoBehaviour
{
    public Animator transition;
}
