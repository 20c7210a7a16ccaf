/*
 * Records a game as a starting position plus a list of moves, and writes it as CSA text. AddMove
 * applies each move to the working position and stores a copy of the result, so the snapshot list
 * always holds one more entry than the move list.
 */
using System;
using System.Collections.Generic;

namespace Bonadapter
{
    public class Kifu
    {
        Kyokumen kyokumen = new Kyokumen();
        List<Kyokumen> kyokumenList = new List<Kyokumen>();
        List<MoveRecord> moveList = new List<MoveRecord>();
        public Kifu()
        {
            kyokumenList.Add(new Kyokumen(kyokumen));
        }
        public Kifu(Kyokumen k)
        {
            kyokumen = new Kyokumen(k);
            kyokumenList.Add(new Kyokumen(kyokumen));
        }

        public void AddMove(MoveRecord te)
        {
            kyokumen.Move(te);
            kyokumenList.Add(new Kyokumen(kyokumen));
            moveList.Add(te);
        }


        /// <summary>
        /// CSAの基本棋譜書式を生成
        /// 棋譜状態のまま帰ってくる感じなので、表示をいじる場合は、別ルーチンで。
        /// </summary>
        public string MakeKifuCSAString()
        {
            string text = kyokumenList[0].GetCSAString();
            foreach (MoveRecord te in moveList)
            {
                // Only the first snapshot is written. The moves carry the game forward, each on
                // its own line.
                text = text + KifuUtil.MoveToCSAStringWithTeban(te) + Environment.NewLine;
            }
            return text;
        }

    }
}
