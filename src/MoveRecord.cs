namespace Bonadapter
{
    /// <summary>
    /// One move: from square (0 for a drop), to square, the piece before the move, the piece
    /// captured on the to square, and whether the piece promotes.
    /// </summary>
    public class MoveRecord
    {
        private readonly byte capture;

        public MoveRecord(int from, byte to, byte piece, byte capture, bool promote)
        {
            From = from;
            To = to;
            Piece = piece;
            this.capture = capture;
            Promote = promote;
        }

        public int From { get; }
        public byte To { get; }
        public byte Piece { get; }
        public bool Promote { get; }

        public byte Which
        {
            get { return Koma.Which(Piece); }
        }

        public bool IsMochigoma
        {
            get { return From == 0; }
        }
    }
}
