namespace SolnoNix.Encoder.Core.Snippet;

/// <summary>The snippet flow's current step.</summary>
public enum SnippetPhase
{
    /// <summary>Not doing a snippet right now.</summary>
    None,
    /// <summary>Recording the clip.</summary>
    Recording,
    /// <summary>Sending the finished clip to the server.</summary>
    Uploading,
    /// <summary>The server is converting the uploaded clip before it can be played.</summary>
    WaitingForTranscode,
    /// <summary>Switching playback to the clip.</summary>
    Switching,
    /// <summary>Done.</summary>
    Finished
}
