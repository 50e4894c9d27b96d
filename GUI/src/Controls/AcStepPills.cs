namespace GUI.Controls
{
    /// <summary>
    /// Size variant of a step-status pill: header or footer.
    /// </summary>
    public enum StepPillSize
    {
        /// <summary>
        /// Header and footer pills have separate state enums below.
        /// </summary>
        Header,
        Footer,
    }

    /// <summary>
    /// Visual state of a header step pill.
    /// </summary>
    public enum StepState
    {
        /// <summary>
        /// A header pill moves from Upcoming to Current to Done.
        /// </summary>
        Upcoming,
        Current,
        Done,
    }

    /// <summary>
    /// State of a footer step-status strip.
    /// </summary>
    public enum AcStageState
    {
        Pending,
        Active,
        Done,
    }
}
