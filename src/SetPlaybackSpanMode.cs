namespace SDCardView
{
    /// <summary>
    /// The step of the three-click "Set playback range" cycle.
    /// </summary>
    enum SetPlaybackSpanMode
    {
        Nothing,
        SelectStart,
        SelectEnd
    }
}
