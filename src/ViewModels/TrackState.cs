namespace DorbeDor.ViewModels;

/// <summary>State of a CD track or converter row while ripping or converting.</summary>
public enum TrackState
{
    None,
    Waiting,
    Ripping,
    Ok,
    Suspicious,
    Failed,
}
