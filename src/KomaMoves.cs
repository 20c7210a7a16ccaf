using System;

namespace Bonadapter
{
    /// <summary>
    /// Move tables indexed by direction and board byte (0..48). Squares are file*16+rank and
    /// sente moves towards rank 1. Directions 0..7 are the neighbours, with
    /// Direction[7 - i] == -Direction[i]; 8..11 are the knight jumps.
    /// </summary>
    static class KomaMoves
    {
        public static readonly int[] Direction = { 17, 1, -15, 16, -16, 15, -1, -17, 14, -18, -14, 18 };

        /// <summary>The piece steps one square along the direction.</summary>
        public static readonly bool[,] CanMove = new bool[12, 49];

        /// <summary>The piece slides along the direction (never CanMove as well).</summary>
        public static readonly bool[,] CanJump = new bool[12, 49];

        public static readonly bool[] CanPromote = new bool[49];

        static KomaMoves()
        {
            int[] gold = { -1, -17, 15, 1, -16, 16 };
            int[] diagonal = { 17, -17, 15, -15 };
            int[] straight = { 1, -1, 16, -16 };

            Set(CanMove, Koma.SentePawn, -1);
            Set(CanJump, Koma.SenteLance, -1);
            Set(CanMove, Koma.SenteKnight, 14, -18);
            Set(CanMove, Koma.SenteSilverGeneral, -1, -17, 15, 17, -15);
            foreach (byte koma in new byte[] { Koma.SenteGoldGeneral, Koma.SenteTokin,
                Koma.SentePromotedLance, Koma.SentePromotedKnight, Koma.SentePromotedSilver })
            {
                Set(CanMove, koma, gold);
            }
            Set(CanJump, Koma.SenteBishop, diagonal);
            Set(CanJump, Koma.SenteRook, straight);
            Set(CanMove, Koma.SenteKing, diagonal);
            Set(CanMove, Koma.SenteKing, straight);
            Set(CanJump, Koma.SenteHorse, diagonal);
            Set(CanMove, Koma.SenteHorse, straight);
            Set(CanJump, Koma.SenteDragon, straight);
            Set(CanMove, Koma.SenteDragon, diagonal);

            foreach (byte koma in new byte[] { Koma.SentePawn, Koma.SenteLance, Koma.SenteKnight,
                Koma.SenteSilverGeneral, Koma.SenteBishop, Koma.SenteRook })
            {
                CanPromote[koma] = true;
                CanPromote[koma + 16] = true;
            }
        }

        /// <summary>
        /// Marks the sente piece for each offset, and the gote piece (koma + 16) for the negated
        /// offset.
        /// </summary>
        private static void Set(bool[,] table, byte koma, params int[] offsets)
        {
            foreach (int offset in offsets)
            {
                table[Array.IndexOf(Direction, offset), koma] = true;
                table[Array.IndexOf(Direction, -offset), koma + 16] = true;
            }
        }
    }
}
