using DorbeDor.Cd;

namespace DorbeDor.Playback;

/// <summary>
/// Plays a CD track straight from the drive: plain READ CD, no C2, no offset correction and no
/// re-reads, since a preview needs none of them.
/// </summary>
public sealed class CdTrackSource : IPcmSource
{
    private readonly AudioReader _reader;
    private readonly TocTrack _track;
    private readonly int _maxLba;
    private readonly byte[] _chunk = new byte[AudioReader.SectorSize * AudioReader.SectorsPerRead];
    private int _nextLba;
    private int _position;
    private int _length;

    public CdTrackSource(char driveLetter, Toc toc, TocTrack track)
    {
        _reader = AudioReader.Open(driveLetter, tryC2: false, track.StartLba);
        _track = track;
        _maxLba = toc.AudioTracks.Max(t => t.EndLba);
        _nextLba = track.StartLba;
    }

    public int Read(byte[] buffer, int offset, int count)
    {
        if (_position == _length)
        {
            if (_nextLba > _track.EndLba)
            {
                return 0;
            }
            var sectors = Math.Min(AudioReader.SectorsPerRead, _track.EndLba - _nextLba + 1);
            // A piece that fails to read comes back as silence; the preview goes on.
            _reader.Read(_nextLba, sectors, _chunk, 0, _maxLba);
            _nextLba += sectors;
            _position = 0;
            _length = sectors * AudioReader.SectorSize;
        }
        var copied = Math.Min(count, _length - _position);
        Buffer.BlockCopy(_chunk, _position, buffer, offset, copied);
        _position += copied;
        return copied;
    }

    public void Dispose() => _reader.Dispose();
}
