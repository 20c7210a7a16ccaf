using System;

namespace Bonadapter.Example
{
    /// <summary>
    /// Prints a position, its legal moves, and a record of the first legal move and its first
    /// legal reply. The position is the start position, or the SFEN given as arguments.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            Kyokumen kyokumen = new Kyokumen();
            if (args.Length > 0)
            {
                if (!kyokumen.ParseSFEN(string.Join(" ", args)))
                {
                    Console.WriteLine("The SFEN is not valid.");
                    return 1;
                }
                kyokumen.Init();
            }

            Console.Write(kyokumen.GetCSAString());
            MoveRecord[] moves = new MoveRecord[600];
            int count = kyokumen.MakeLegalMoves(moves);
            Console.WriteLine("Legal moves: " + count);
            for (int i = 0; i < count; i++)
            {
                Console.WriteLine(KifuUtil.MoveToCSAStringWithTeban(moves[i]));
            }

            Kifu kifu = new Kifu(kyokumen);
            for (int ply = 0; ply < 2 && count > 0; ply++)
            {
                kyokumen.Move(moves[0]);
                kifu.AddMove(moves[0]);
                count = kyokumen.MakeLegalMoves(moves);
            }
            Console.WriteLine("Record:");
            Console.Write(kifu.MakeKifuCSAString());
            return 0;
        }
    }
}
