using UnityEngine.InputSystem;

/// <summary>
/// The Input System's generated class for the "puzzle" action map: the actions the code names and those
/// PuzzlerController's handlers serve.
/// </summary>
public class PuzzlerControls
{
    private readonly InputActionMap m_Puzzle = new InputActionMap("puzzle",
        "settings", "pressed", "trigger", "next", "previous", "scroll", "peek", "xr", "move", "drag", "point");

    public PuzzleActions puzzle { get { return new PuzzleActions(this); } }

    public struct PuzzleActions
    {
        private readonly PuzzlerControls m_Wrapper;

        public PuzzleActions(PuzzlerControls wrapper)
        {
            m_Wrapper = wrapper;
        }

        public InputAction trigger { get { return m_Wrapper.m_Puzzle.FindAction("trigger"); } }
        public InputAction drag { get { return m_Wrapper.m_Puzzle.FindAction("drag"); } }

        public void Enable()
        {
            m_Wrapper.m_Puzzle.Enable();
        }

        public void Disable()
        {
            m_Wrapper.m_Puzzle.Disable();
        }
    }
}
