/*
 * Splits a streamed H.264 Annex B byte stream into whole access units. Incoming bytes collect in
 * pending, and each NAL unit is cut out only once the next start code has arrived, or when flush
 * is set. Each NAL is then copied into access behind a four-byte start code. The buffered unit is
 * emitted whenever an access unit delimiter begins a new one, and on flush.
 */
namespace DrariLia.Core;

public sealed class AnnexBAccessUnits
{
    readonly List<byte> pending = [];
    readonly MemoryStream access = new();

    public IEnumerable<byte[]> Append(ReadOnlySpan<byte> data, bool flush = false)
    {
        pending.AddRange(data.ToArray());
        if (pending.Count > 16 * 1024 * 1024) throw new InvalidDataException("Encoded data is too large.");
        var units = new List<byte[]>();
        while (true)
        {
            // A NAL is complete only when a second start code follows it, so without flush the
            // last NAL stays buffered because more of its bytes may still arrive.
            var (start, length) = FindStart(0);
            if (start < 0) break;
            var (next, _) = FindStart(start + length);
            if (next < 0 && !flush) break;
            var end = next < 0 ? pending.Count : next;
            var nal = pending.GetRange(start + length, end - start - length).ToArray();
            if (nal.Length > 0)
            {
                // Type 9 is the access unit delimiter: it closes the buffered unit and is then
                // written as the first NAL of the next.
                if ((nal[0] & 0x1f) == 9 && access.Length > 0)
                {
                    units.Add(access.ToArray()); access.SetLength(0);
                }
                access.Write([0, 0, 0, 1]);
                access.Write(nal);
                if (access.Length > 16 * 1024 * 1024 - 1)
                    throw new InvalidDataException("The video frame is too large.");
            }
            // Removing from 0 also discards any bytes before the first start code, along with the
            // consumed start code and NAL.
            pending.RemoveRange(0, end);
            if (next < 0) break;
        }
        if (flush && access.Length > 0) { units.Add(access.ToArray()); access.SetLength(0); }
        return units;
    }

    (int Start, int Length) FindStart(int from)
    {
        // A match is reported at its first zero; for example, 00 00 00 01 at i=0 yields (0, 4),
        // and 00 00 01 yields (0, 3).
        for (var i = from; i + 2 < pending.Count; i += 1)
        {
            if (pending[i] != 0 || pending[i + 1] != 0) continue;
            if (pending[i + 2] == 1) return (i, 3);
            if (i + 3 < pending.Count && pending[i + 2] == 0 && pending[i + 3] == 1) return (i, 4);
        }
        return (-1, 0);
    }
}
