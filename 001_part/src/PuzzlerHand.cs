/*
 * Drives one XR hand. It shows its pointer line only while its controller matches
 * PlayerSettings.controller. On a trigger press it raycasts forward, first to click a UI button
 * and otherwise to pick a puzzle piece. Haptic requests go to the XRController on the same object.
 * OnEnable and OnDisable switch the puzzle action map on and off and ignore a null reference.
 */
using Net.Helpers;
using Net.Shared;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.XR;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.XR.Interaction.Toolkit;

using PuzzleEQ;

public class PuzzlerHand : MonoBehaviour
{

    [Range(15f, 100f)]
    public float lineRendererDistance = 75f;
    public Transform trackedReference;
    public PreferredController controller;

    private PuzzlerControls controls;
    private LineRenderer lineRenderer;
    private Vector3[] points;

    private XRController xrController;

    private void Awake()
    {
        controls = new PuzzlerControls();
        // The trigger handler is attached once here, so enabling and disabling the action map only
        // controls whether it fires.
        controls.puzzle.trigger.performed += OnTriggerAction;

        xrController = GetComponent<XRController>();
    }

    private void Start() {

        lineRenderer = GetComponent<LineRenderer>();

        points = new Vector3[2];
        points[0] = Vector3.zero;
        // The end point is the hand's start position pushed lineRendererDistance along world Z. A
        // hand at (0,1,0) with 75 gives (0,1,75). Points are set only here, not per frame.
        points[1] = transform.position + new Vector3(0, 0, lineRendererDistance);

        lineRenderer.SetPositions(points);
    }

    private void Update() {

        // This check runs every frame, so a change of PlayerSettings.controller shows the line on
        // a matching hand and hides it on any other.
        if (controller == PlayerSettings.controller) {
            lineRenderer.enabled = true;
            return;
        }

        lineRenderer.enabled = false;
    }

    private void OnTriggerAction(InputAction.CallbackContext context) {
        // Presses from a hand that isn't the chosen controller are dropped before any raycast.
        if (controller != PlayerSettings.controller) return;

        try {
            if (context.phase == InputActionPhase.Performed) {

                var ray = new Ray(transform.position, transform.forward);
                RaycastHit hit;

                // The UI layer is tested first. The puzzle layer is raycast only when that misses
                // or hits something without a Button. Both rays stop at lineRendererDistance.
                if (Physics.Raycast(ray, out hit, lineRendererDistance, LayerMask.GetMask("UI")) && hit.collider.gameObject.GetComponent<Button>() != null) {
                    hit.collider.gameObject.GetComponent<Button>().onClick.Invoke();
                } else if (Physics.Raycast(ray, out hit, lineRendererDistance, LayerMask.GetMask("Puzzle Box Container")) && hit.collider.gameObject.GetComponent<PuzzlePiece>() != null)
                {
                    // The piece goes to the PuzzlerController on this hand or one of its parents.
                    GetComponentInParent<PuzzlerController>().ChoosePuzzleBoxPiece(hit.collider.gameObject.GetComponent<PuzzlePiece>());
                }
            }
        } catch(System.ArgumentException) {}

    }
    /// <summary>
    /// Amplitude and duration pass straight from the HapticConfig to the XR controller.
    /// </summary>
    public void SendHaptic(HapticConfig hapticConfig) {
        xrController.SendHapticImpulse(hapticConfig.amplitude, hapticConfig.duration);
    }

    private void OnEnable() {
        try {
            controls.puzzle.Enable();
        } catch (System.NullReferenceException)  {}
    }

    private void OnDisable() {
        try {
            controls.puzzle.Disable();
        } catch (System.NullReferenceException)  {}
    }
}
