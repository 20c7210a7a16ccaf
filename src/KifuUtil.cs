namespace Bonadapter
{
    /// <summary>
    /// Conversions between piece codes, moves and their CSA and SFEN names.
    /// </summary>
    public static class KifuUtil
    {
        // Indexed by kind 1..15; 13 is not a piece.
        private static readonly string[] csaNames =
        {
            "", "FU", "KY", "KE", "GI", "KI", "KA", "HI", "OU", "TO", "NY", "NK", "NG", "", "UM", "RY"
        };

        private const string sfenNames = "PLNSGBRK";

        public static string KomaToCSAName(byte kind)
        {
            return csaNames[kind];
        }

        /// <summary>
        /// "+" or "-" and the name, or " * " for an empty square.
        /// </summary>
        public static string KomaToCSANameWithWhich(byte koma)
        {
            if (koma == Koma.EMPTY)
            {
                return " * ";
            }
            return (Koma.IsSente(koma) ? "+" : "-") + KomaToCSAName(Koma.KomaKind(koma));
        }

        /// <summary>
        /// P L N S G B R K give sente's codes 17..24, the same letters in lower case gote's 33..40,
        /// anything else 0.
        /// </summary>
        public static byte SFENKomaNameWithWhichToValue(string letter)
        {
            if (letter.Length != 1)
            {
                return 0;
            }
            int index = sfenNames.IndexOf(letter[0]);
            if (index >= 0)
            {
                return (byte)(Koma.SENTE | (index + 1));
            }
            index = sfenNames.ToLowerInvariant().IndexOf(letter[0]);
            if (index >= 0)
            {
                return (byte)(Koma.GOTE | (index + 1));
            }
            return 0;
        }

        /// <summary>
        /// The CSA move, e.g. "+7776FU", "+8822UM" or "+0045KA" for a drop.
        /// </summary>
        public static string MoveToCSAStringWithTeban(MoveRecord te)
        {
            byte koma = te.Promote ? Koma.Promote(te.Piece) : te.Piece;
            return (te.Which == Koma.SENTE ? "+" : "-")
                + (te.From >> 4) + (te.From & 0xF)
                + (te.To >> 4) + (te.To & 0xF)
                + KomaToCSAName(Koma.KomaKind(koma));
        }
    }
}
