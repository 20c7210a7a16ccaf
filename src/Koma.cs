/*
 * Encodes each piece as one byte. Bits 1 to 7 give the kind, bit 8 marks promotion, bit 16 marks
 * the sente owner and bit 32 marks the gote owner. The helpers split and combine these fields with
 * masks, so they work on any piece value without a lookup table.
 */
namespace Bonadapter
{
    static class Koma
    {
        public const byte EMPTY = 0;            /* 空き */
        public const byte Blank = 0;            /* 空き */
        /// <summary>
        /// Promotion adds 8 to a base kind. For example, Pawn 1 becomes Tokin 9 and Bishop 6
        /// becomes Horse 14. King uses the same value 8, which is why IsPromoted has to exclude
        /// kings.
        /// </summary>
        public const byte PROMOTED = 8;         /*成 or 不成*/
        public const byte SENTE = 16;
        public const byte GOTE = 32;
        /// <summary>
        /// Sets both owner bits, so IsSente and IsGote are both true for it.
        /// </summary>
        public const byte WALL = 48;            /* 入玉用 */
        public const byte Pawn = 1;             /*歩*/
        public const byte Lance = 2;            /*香*/
        public const byte Knight = 3;           /*桂*/
        public const byte SilverGeneral = 4;    /*銀*/
        public const byte GoldGeneral = 5;      /*金*/
        public const byte Bishop = 6;           /*角*/
        public const byte Rook = 7;             /*飛*/
        public const byte King = 8;             /*王*/
        public const byte Tokin = 9;            /*と*/
        public const byte PromotedLance = 10;   /*成香*/
        public const byte PromotedKnight = 11;  /*成桂*/
        public const byte PromotedSilver = 12;  /*成銀*/
        public const byte Horse = 14;           /*馬*/
        public const byte Dragon = 15;          /*竜*/

        public const byte SentePawn = 17;
        public const byte SenteLance = 18;
        public const byte SenteKnight = 19;
        public const byte SenteSilverGeneral = 20;
        public const byte SenteGoldGeneral = 21;
        public const byte SenteBishop = 22;
        public const byte SenteRook = 23;
        public const byte SenteKing = 24;
        public const byte SenteTokin = 25;
        public const byte SentePromotedLance = 26;
        public const byte SentePromotedKnight = 27;
        public const byte SentePromotedSilver = 28;
        public const byte SenteHorse = 30;
        public const byte SenteDragon = 31;

        public const byte GotePawn = 33;
        public const byte GoteLance = 34;
        public const byte GoteKnight = 35;
        public const byte GoteSilverGeneral = 36;
        public const byte GoteGoldGeneral = 37;
        public const byte GoteBishop = 38;
        public const byte GoteRook = 39;
        public const byte GoteKing = 40;
        public const byte GoteTokin = 41;
        public const byte GotePromotedLance = 42;
        public const byte GotePromotedKnight = 43;
        public const byte GotePromotedSilver = 44;
        public const byte GoteHorse = 46;
        public const byte GoteDragon = 47;

        public static bool IsSente(byte koma)
        {
            return ((koma & SENTE) != 0);
        }

        public static bool IsGote(byte koma)
        {
            return ((koma & GOTE) != 0);
        }
        public static bool IsPromoted(byte koma)
        {
            // SenteKing 24 has bit 8 set but returns false. SenteTokin 25 returns true.
            return (((koma & PROMOTED) != 0) && (koma != SenteKing) && (koma != GoteKing));
        }
        public static byte Promote(byte koma)
        {
            // Only sets the bit and does not check the kind. SentePawn 17 becomes 25, which is
            // SenteTokin.
            return (byte)(koma | PROMOTED);
        }
        public static byte Which(byte koma)
        {
            // Returns 16 for sente, 32 for gote, 0 for an empty square and 48 for a wall.
            return (byte)(koma & WALL);
        }
        public static bool IsWhich(byte koma, byte which)
        {
            // True if any bit of which is set, so passing WALL tests for either owner.
            return ((koma & which) != 0);
        }
        public static byte KomaKind(byte koma)
        {
            // Keeps the promotion bit. GoteHorse 46 becomes Horse 14.
            return (byte)(koma & ~SENTE & ~GOTE);
        }
        /// <summary>
        /// 非推奨
        /// ノーマル駒種を返す。
        /// </summary>
        public static byte KomaKindNormal(byte koma)
        {
            // GoteHorse 46 becomes Bishop 6.
            return (byte)(koma & ~PROMOTED & ~SENTE & ~GOTE);
        }
        public static byte ToggleTurn(byte turn)
        {
            // Swaps 16 and 32, since 48 minus 16 is 32 and 48 minus 32 is 16.
            return (byte)(WALL - turn); 
        }


    }
}
