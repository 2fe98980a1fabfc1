namespace DefinitelyNotCheats.Core
{
    public enum MenuKey { Up, Down, Left, Right, Enter, Back, Sort }

    // Row of the effects list. `Label` is the NAME of what's in force; `Target` is who it's on;
    // `WaitingText` is shown while the effect waits.
    public struct EffectView { public int Id; public string Text; public float Remaining; public string Label; public string Target; public string WaitingText; }
}
