using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Bonadapter.Tests
{
    public class KyokumenTests
    {
        static readonly string NL = Environment.NewLine;

        static readonly string HirateCSA =
            "P1-KY-KE-GI-KI-OU-KI-GI-KE-KY" + NL +
            "P2 * -HI *  *  *  *  * -KA * " + NL +
            "P3-FU-FU-FU-FU-FU-FU-FU-FU-FU" + NL +
            "P4 *  *  *  *  *  *  *  *  * " + NL +
            "P5 *  *  *  *  *  *  *  *  * " + NL +
            "P6 *  *  *  *  *  *  *  *  * " + NL +
            "P7+FU+FU+FU+FU+FU+FU+FU+FU+FU" + NL +
            "P8 * +KA *  *  *  *  * +HI * " + NL +
            "P9+KY+KE+GI+KI+OU+KI+GI+KE+KY" + NL +
            "P+" + NL + "P-" + NL + "+" + NL;

        static Kyokumen FromSfen(string sfen)
        {
            Kyokumen k = new Kyokumen();
            Assert.True(k.ParseSFEN(sfen));
            k.Init();
            return k;
        }

        static List<MoveRecord> Legal(Kyokumen k)
        {
            MoveRecord[] buffer = new MoveRecord[600];
            int count = k.MakeLegalMoves(buffer);
            return buffer.Take(count).ToList();
        }

        static List<string> LegalCSA(Kyokumen k)
        {
            return Legal(k).Select(KifuUtil.MoveToCSAStringWithTeban).ToList();
        }

        static MoveRecord Play(Kyokumen k, string csa)
        {
            MoveRecord te = Legal(k).Single(m => KifuUtil.MoveToCSAStringWithTeban(m) == csa);
            k.Move(te);
            return te;
        }

        static long Perft(Kyokumen k, int depth)
        {
            List<MoveRecord> moves = Legal(k);
            if (depth == 1)
            {
                return moves.Count;
            }
            long total = 0;
            foreach (MoveRecord te in moves)
            {
                Kyokumen next = new Kyokumen(k);
                next.Move(te);
                total += Perft(next, depth - 1);
            }
            return total;
        }

        // The jobs

        [Fact]
        public void StartPositionIsHirate()
        {
            Assert.Equal(HirateCSA, new Kyokumen().GetCSAString());
            Assert.Equal(HirateCSA, new Kifu().MakeKifuCSAString());
        }

        [Fact]
        public void BoardArrayIsReadAsRankThenFile()
        {
            byte[,] board = new byte[9, 9];
            board[8, 4] = 24;   // 5i
            board[0, 4] = 40;   // 5a
            board[2, 6] = 33;   // 3c
            int[] hands = new int[40];
            hands[23] = 1;

            Kyokumen k = new Kyokumen(board, hands, 32);

            Assert.Equal(24, k.GetKoma(0x59));
            Assert.Equal(33, k.GetKoma(0x33));
            Assert.True(k.IsTurnGote);
            Assert.Contains("-3334FU", LegalCSA(k));
            Assert.Contains("P+00HI" + NL, k.GetCSAString());
        }

        [Fact]
        public void ParseSFENReadsTheStartPosition()
        {
            Kyokumen k = FromSfen("lnsgkgsnl/1r5b1/ppppppppp/9/9/9/PPPPPPPPP/1B5R1/LNSGKGSNL b - 1");
            Assert.Equal(HirateCSA, k.GetCSAString());

            // A second parse into the same object drops the hands of the first.
            k = FromSfen("4k4/9/9/9/9/9/9/9/4K4 b G 1");
            Assert.True(k.ParseSFEN("lnsgkgsnl/1r5b1/ppppppppp/9/9/9/PPPPPPPPP/1B5R1/LNSGKGSNL b - 1"));
            k.Init();
            Assert.Equal(HirateCSA, k.GetCSAString());
        }

        [Theory]
        [InlineData("lnsgkgsnl/1r5b1/ppppppppp/9/9/9/PPPPPPPPP/1B5R1/LNSGKGSNL b")]
        [InlineData("lnsgkgsnl/1r5b1/ppppppppp/9/9/9/PPPPPPPPP/1B5R1/LNSGKGSNL x - 1")]
        [InlineData("lnsgkgsnl/1r5b1/ppppppppp/9/9/9/PPPPPPPPP/1B5R1/LNSGKGSN b - 1")]
        [InlineData("lnsgkgsnl/1r5b1/ppppppppp/9/9/9/PPPPPPPPP/1B5R1 b - 1")]
        [InlineData("lnsgkgsnl/1r5b1/ppppppppp/9/9/9/PPPPPPPPP/1B5R1/LNSGKGSNX b - 1")]
        public void ParseSFENRejectsMalformedText(string sfen)
        {
            Assert.False(new Kyokumen().ParseSFEN(sfen));
        }

        [Fact]
        public void MakeLegalMovesFillsTheBuffer()
        {
            List<string> moves = LegalCSA(new Kyokumen());
            Assert.Equal(30, moves.Count);
            Assert.Contains("+7776FU", moves);
            Assert.Contains("+2838HI", moves);
        }

        [Fact]
        public void MoveUpdatesBoardHandsAndTurn()
        {
            Kyokumen k = new Kyokumen();
            Play(k, "+7776FU");
            Play(k, "-3334FU");
            Play(k, "+8822UM");

            Assert.Equal(0, k.GetKoma(0x88));
            Assert.Equal(30, k.GetKoma(0x22));
            Assert.True(k.IsTurnGote);
            Assert.Contains("P+00KA" + NL, k.GetCSAString());
            Assert.Contains("-3122GI", LegalCSA(k));
        }

        [Fact]
        public void CSAWritesHandsHighestCodeFirst()
        {
            Kyokumen k = FromSfen("4k4/9/9/9/9/9/9/9/4K4 w P2GRsb 1");
            string csa = k.GetCSAString();
            Assert.EndsWith("P+00HI00KI00KI00FU" + NL + "P-00KA00GI" + NL + "-" + NL, csa);
        }

        [Fact]
        public void KifuWritesStartThenMoves()
        {
            Kyokumen k = new Kyokumen();
            Kifu kifu = new Kifu(k);
            kifu.AddMove(Play(k, "+7776FU"));
            kifu.AddMove(Play(k, "-3334FU"));
            Assert.Equal(HirateCSA + "+7776FU" + NL + "-3334FU" + NL, kifu.MakeKifuCSAString());
        }

        // The rules the jobs rest on

        [Theory]
        [InlineData("lnsgkgsnl/1r5b1/ppppppppp/9/9/9/PPPPPPPPP/1B5R1/LNSGKGSNL b - 1", 3, 25470)]
        [InlineData("l6nl/5+P1gk/2np1S3/p1p4Pp/3P2Sp1/1PPb2P1P/P5GS1/R8/LN4bKL w RGgsn5p 1", 2, 28684)]
        public void PerftMatchesPublishedCounts(string sfen, int depth, long expected)
        {
            Assert.Equal(expected, Perft(FromSfen(sfen), depth));
        }

        [Fact]
        public void PinnedPieceMovesOnlyAlongItsPin()
        {
            Kyokumen k = FromSfen("4r3k/9/9/9/9/9/9/4G4/4K4 b - 1");
            Assert.Equal(new[] { "+5857KI" }, LegalCSA(k).Where(m => m.StartsWith("+58")));
        }

        [Fact]
        public void DoubleCheckAllowsOnlyKingMoves()
        {
            Kyokumen k = FromSfen("4r3k/9/9/9/9/9/5n3/6S2/4K4 b P 1");
            List<MoveRecord> moves = Legal(k);
            Assert.NotEmpty(moves);
            Assert.All(moves, m => Assert.Equal(0x59, m.From));
        }

        [Fact]
        public void SingleCheckAllowsKingMovesCapturesAndBlocks()
        {
            Kyokumen k = FromSfen("3Gr3k/9/9/9/5G3/9/9/9/4K4 b P 1");
            string[] expected =
            {
                "+5948OU", "+5968OU", "+5949OU", "+5969OU", "+6151KI", "+4554KI", "+4555KI",
                "+0052FU", "+0053FU", "+0054FU", "+0055FU", "+0056FU", "+0057FU", "+0058FU"
            };
            Assert.Equal(expected.OrderBy(m => m), LegalCSA(k).OrderBy(m => m));
        }

        [Fact]
        public void NoPawnDropOnAFileWithOwnPawn()
        {
            List<string> moves = LegalCSA(FromSfen("4k4/9/9/9/9/9/4P4/9/4K4 b P 1"));
            Assert.DoesNotContain(moves, m => m.StartsWith("+005") && m.EndsWith("FU"));
            Assert.Contains("+0045FU", moves);
        }

        [Fact]
        public void PawnDropMateIsIllegalButPawnDropCheckIsNot()
        {
            List<string> mate = LegalCSA(FromSfen("7nk/7l1/9/9/9/9/9/9/K7L b P 1"));
            Assert.DoesNotContain("+0012FU", mate);
            Assert.Contains("+0013FU", mate);

            List<string> check = LegalCSA(FromSfen("7nk/9/9/9/9/9/9/9/K7L b P 1"));
            Assert.Contains("+0012FU", check);
        }

        [Fact]
        public void PromotionIsForcedOnTheLastRanksAndChosenInTheZone()
        {
            List<string> moves = LegalCSA(FromSfen("9/6P2/7P1/2N6/k8/9/9/9/4K4 b - 1"));
            Assert.Contains("+3231TO", moves);
            Assert.DoesNotContain("+3231FU", moves);
            Assert.Contains("+7462NK", moves);
            Assert.DoesNotContain("+7462KE", moves);
            Assert.Contains("+2322TO", moves);
            Assert.Contains("+2322FU", moves);
        }
    }
}
