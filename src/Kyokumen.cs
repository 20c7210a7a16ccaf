/*
 * Holds a shogi position as a padded board ringed by wall codes, a per-square attack bitmask table
 * for each side, and piece-in-hand counts, and generates legal moves from them. The constructors
 * and Init fill the board and call InitControl to build the attack tables. Move then keeps those
 * tables current incrementally, so moves must be applied through Move rather than by writing ban
 * directly. MakeLegalMoves reads the tables to detect check and pins, then either hands over to
 * AntiCheck or lists board moves through AddMoves/AddMove and then drops, with Utifudume screening
 * pawn drops. ParseSFEN rewrites the board, turn and hand but not the kings or tables, so Init
 * must follow it; GetCSAString renders the position as CSA text.
 */
namespace Bonadapter {
  using System;

  public class Kyokumen {
    /// <summary>
    /// Unpadded square index (file*16 + rank) of the sente king, or 0 when the board has none; the
    /// check tests and MakePinInf skip that king on 0.
    /// </summary>
    private int kingS;
    /// <summary>
    /// Same as kingS for the gote king.
    /// </summary>
    private int kingG;
    /// <summary>
    /// Side to move, compared with Koma.SENTE and Koma.GOTE; Move flips it but takes the moving
    /// side from the MoveRecord, not from here.
    /// </summary>
    public byte Turn { get; set; }

    public Kyokumen()
      : this(Haichi.Hirate, Haichi.NoMochigoma, Koma.SENTE) {
    }

    /// <summary>
    /// Offset added to every square index before touching ban, the control tables or pin arrays.
    /// Board squares run from 0x11 to 0x99 (17–153); a -18 step from 17 gives -1, and with the
    /// offset it reads cell 15 instead, which is still inside the arrays.
    /// </summary>
    private byte PAD = 16;
    /// <summary>
    /// Piece code per padded cell: 0 is empty, and Koma.WALL fills everything outside the 9x9 area,
    /// which is what stops every sliding walk and Search.
    /// </summary>
    private byte[] ban = new byte[192]; /* 盤 */
    /// <summary>
    /// For each padded cell, the sente pieces attacking it. Bit d (0–11) means a piece one
    /// Direction[d] step behind steps onto it; bit 16+d means a slider moving along Direction[d]
    /// reaches it. Walks also mark the first blocking cell, so defended pieces and wall cells carry
    /// bits too.
    /// </summary>
    private uint[] controlS = new uint[192]; /* 利き（先手） */
    /// <summary>
    /// Gote attacks, same bit layout as controlS.
    /// </summary>
    private uint[] controlG = new uint[192]; /* 利き（後手） */
    /// <summary>
    /// Pieces in hand indexed by the full piece code including side bits, so which|1 is that side's
    /// pawn count.
    /// </summary>
    private int[] hand = new int[40]; /* 持ち駒 */

    /// <summary>
    /// Builds a position from a 9x9 array, hand counts and side to move. Every cell starts as wall
    /// so only the 81 written squares become playable; mochigoma must hold at least 40 entries.
    /// </summary>
    public Kyokumen(byte[,] board, int[] mochigoma, byte which) {
      for (int i = 0; i < ban.Length; i++) {
        ban[i] = Koma.WALL;
      }

      kingS = 0;
      kingG = 0;
      Turn = which;

      for (int x = 1; x <= 9; x++) {
        for (int y = 0x10; y <= 0x90; y += 0x10) {
          // The high nibble (named y here) is the file and the low nibble (x) the rank, matching
          // GetCSADanString; the source is read as board[rank-1, 9-file], so file 9 rank 1 comes
          // from board[0,0].
          ban[PAD + y + x] = board[x - 1, 9 - (y / 0x10)];
          if (ban[PAD + y + x] == Koma.SenteKing) {
            kingS = y + x;
          } else if (ban[PAD + y + x] == Koma.GoteKing) {
            kingG = y + x;
          }
        }
      }
      for (byte i = 0; i <= 39; i++) {
        hand[i] = mochigoma[i];
      }
      // The attack tables are derived from ban, so they can only be built after the board and
      // kings are filled in.
      InitControl();
    }

    /// <summary>
    /// Copies every array element by element, so Move on the copy leaves org's board, tables and
    /// hand unchanged.
    /// </summary>
    public Kyokumen(Kyokumen org) {
      for (int i = 0; i < ban.Length; i++) {
        ban[i] = org.ban[i];
        controlS[i] = org.controlS[i];
        controlG[i] = org.controlG[i];
      }
      for (int i = 0; i < hand.Length; i++) {
        hand[i] = org.hand[i];
      }
      kingS = org.kingS;
      kingG = org.kingG;
      Turn = org.Turn;
    }

    #region 利き計算
    /// <summary>
    /// Rebuilds both attack tables from scratch out of ban. For each piece and each of the 12
    /// direction indices, a slider walks outward setting bit 16+d on every cell up to and including
    /// the first non-empty one. Otherwise a piece that steps that way sets bit d on the one
    /// adjacent cell. The if/else means one piece gives a direction either a slide bit or a step
    /// bit, not both.
    /// </summary>
    private void InitControl() {
      for (int i = 0; i < controlS.Length; i++) {
        controlS[i] = controlG[i] = 0;
      }

      for (int y = 0x10; y <= 0x90; y += 0x10) {
        for (int x = 1; x <= 9; x++) {
          // The gote and sente branches are identical apart from the table they write.
          if (Koma.IsGote(ban[PAD + y + x])) {
            uint dirTemp = 0;
            uint bitTemp = 1;
            uint bitJTemp = 0x10000;
            // dirTemp, bitTemp and bitJTemp advance together, keeping bitTemp = 1<<d and bitJTemp
            // = 1<<(16+d); for d=3 these are 0x8 and 0x80000.
            while (dirTemp < 12) {
              if (KomaMoves.CanJump[dirTemp, ban[PAD + x + y]]) {
                int posTemp = x + y;
                do {
                  posTemp += KomaMoves.Direction[dirTemp];
                  controlG[PAD + posTemp] |= bitJTemp;
                } while (ban[PAD + posTemp] == 0);
              } else if (KomaMoves.CanMove[dirTemp, ban[PAD + x + y]]) {
                controlG[PAD + x + y + KomaMoves.Direction[dirTemp]] |= bitTemp;
              }
              dirTemp++;
              bitTemp <<= 1;
              bitJTemp <<= 1;
            }
          } else if (Koma.IsSente(ban[PAD + y + x])) {
            uint dirTemp = 0;
            uint bitTemp = 1;
            uint bitJTemp = 0x10000;
            while (dirTemp < 12) {
              if (KomaMoves.CanJump[dirTemp, ban[PAD + x + y]]) {
                int posTemp = x + y;
                do {
                  posTemp += KomaMoves.Direction[dirTemp];
                  controlS[PAD + posTemp] |= bitJTemp;
                } while (ban[PAD + posTemp] == 0);
              } else if (KomaMoves.CanMove[dirTemp, ban[PAD + x + y]]) {
                controlS[PAD + x + y + KomaMoves.Direction[dirTemp]] |= bitTemp;
              }
              dirTemp++;
              bitTemp <<= 1;
              bitJTemp <<= 1;
            }
          }
        }
      }
    }

    /// <summary>
    /// Re-derives the king squares and attack tables from the current ban, for use after ban was
    /// rewritten outside Move, as ParseSFEN does. A side with no king on the board keeps 0.
    /// </summary>
    public void Init() {
      kingS = 0;
      kingG = 0;
      for (int x = 1; x <= 9; x++) {
        for (int y = 0x10; y <= 0x90; y += 0x10) {
          if (ban[PAD + y + x] == Koma.SenteKing) {
            kingS = y + x;
          } else if (ban[PAD + y + x] == Koma.GoteKing) {
            kingG = y + x;
          }
        }
      }

      InitControl();
    }
    #endregion

    public bool IsTurnSente {
      get { return Turn == Koma.SENTE; }
    }

    public bool IsTurnGote {
      get { return Turn == Koma.GOTE; }
    }

    /* 王手かどうか判定 */
    private bool IsSenteKingInCheck() {
      // The king is in check when any bit of the opponent's table is set on its square; with no
      // king (index 0) the answer is false and the table is not read.
      return (kingS != 0) && (0 != controlG[PAD + kingS]);
    }

    private bool IsGoteKingInCheck() {
      return (kingG != 0) && (0 != controlS[PAD + kingG]);
    }

    public void ToggleTurn() {
      Turn = Koma.ToggleTurn(Turn);
    }

    /// <summary>
    /// pos is an unpadded file*16+rank index; the raw code comes back, 0 for empty and the wall
    /// code off the board.
    /// </summary>
    public byte GetKoma(int pos) {
      return ban[PAD + pos];
    }

    #region CSAフォーマットを扱う
    /// <summary>
    /// Builds one CSA row: 'P', the rank number, then the nine squares from file 9 down to file 1,
    /// so rank 1 starts with the cell at 0x91.
    /// </summary>
    private string GetCSADanString(int dan) {
      string text = "P";
      text += dan.ToString();
      for (int i = 9; i >= 1; i--) {
        text += KifuUtil.KomaToCSANameWithWhich(ban[PAD + i * 16 + dan]);
      }

      return text;
    }

    /// <summary>
    /// Lists one side's hand as CSA '00'+name pairs, walking that side's codes from its rook code
    /// down to its pawn code and repeating each name hand[i] times. An empty hand yields an empty
    /// string, giving a bare 'P+' or 'P-' line.
    /// </summary>
    private string GetCSAMochigomaString(byte which) {
      string text = "";

      byte bgn = (which == Koma.SENTE) ? Koma.SentePawn : Koma.GotePawn;
      for (byte i = ((which == Koma.SENTE) ? Koma.SenteRook : Koma.GoteRook); i >= bgn; i--) {
        for (int j = 0; j < hand[i]; j++) {
          text += "00";
          text += KifuUtil.KomaToCSAName(Koma.KomaKind(i));
        }
      }

      return text;
    }

    /// <summary>
    /// Writes nine rank lines, then the sente and gote hand lines, then '+' or '-' for the side to
    /// move, each ended with Environment.NewLine.
    /// </summary>
    public string GetCSAString() {
      string text = "";

      // x is used here as the rank number, 1 to 9.
      for (int x = 1; x <= 9; x++) {
        text += GetCSADanString(x) + Environment.NewLine;
      }

      string mochigoma = GetCSAMochigomaString(Koma.SENTE);
      if (!String.IsNullOrEmpty(text)) {
        text += "P+" + mochigoma + Environment.NewLine;
      }

      mochigoma = GetCSAMochigomaString(Koma.GOTE);
      if (!String.IsNullOrEmpty(text)) {
        text += "P-" + mochigoma + Environment.NewLine;
      }

      text += (IsTurnSente ? "+" : "-") + Environment.NewLine;

      return text;
    }
    #endregion

    #region SFENフォーマットを扱う
    /// <summary>文字列表現de局面を設定(SFEN)</summary>
    /// <param name="line">局面のSFEN表記</param>
    public bool ParseSFEN(string line) {
      // Tokens are board, side ('b' or 'w') and hands; anything after the third token is ignored.
      // Only ban, Turn and hand are written, so kingS, kingG and the attack tables still describe
      // the previous position until Init runs. On a false return the board may already be partly
      // overwritten, while Turn and hand change only after the board section has parsed.
      string[] buf = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
      if (buf.Length < 3) {
        return false;
      }

      if (!buf[1].Equals("b") && !buf[1].Equals("w")) {
        return false;
      }

      // 盤の状態
      string token = buf[0];
      string[] danLines = token.Split(new char[] { '/' });
      if (danLines.Length < 9) {
        return false;
      }

      // y is the rank (1 for the first '/' segment) and x the file, starting at 10 and decremented
      // before each write, so the first character lands on file 9.
      int y = 0;
      foreach (string danLine in danLines) {
        y++;
        int p = 0;
        // A rank ends once x reaches 1, so characters after the ninth square are not read; a
        // segment that runs out earlier returns false.
        for (int x = 10; x > 1; ) {
          if (p >= danLine.Length) {
            return false;
          }
          string str = danLine.Substring(p, 1);
          char c = danLine[p];
          // A digit empties that many squares; '4k4' clears files 9–6, puts the king on 5 and
          // clears 4–1. Running past file 1 fails the parse.
          if ((c >= '1') && (c <= '9')) {
            int num = Int32.Parse(str);
            for (int k = 0; k < num; k++) {
              x--;
              if (x < 1) {
                return false;
              }
              ban[PAD + x * 0x10 + y] = 0;
            }
          } else if (c.Equals('+')) {
            x--;
            if (x < 1) {
              return false;
            }

            p++;
            if (p >= danLine.Length) {
              return false;
            }
            str = danLine.Substring(p, 1);
            byte val = KifuUtil.SFENKomaNameWithWhichToValue(str);
            if (val == 0) {
              return false;
            }

            ban[PAD + x * 0x10 + y] = Koma.Promote(val);
          } else {
            x--;
            if (x < 1) {
              return false;
            }

            byte val = KifuUtil.SFENKomaNameWithWhichToValue(str);
            if (val == 0) {
              return false;
            }
            ban[PAD + x * 0x10 + y] = val;
          }
          p++;
        }
      }

      // 手番
      token = buf[1];
      if (token.Equals("b")) {
        Turn = Koma.SENTE;
      } else {
        Turn = Koma.GOTE;
      }

      // 持ち駒
      token = buf[2];
      // Hand counts are reset first, so '-' leaves both hands empty.
      Array.Clear(hand, 0, hand.Length);
      if (!token.Equals("-")) {
        for (int p = 0; p < token.Length; p++) {
          char c = token[p];

          // A one- or two-digit count may precede the letter: '2P' gives 2 and '10p' takes both
          // digits. Each letter assigns rather than adds, so a repeated letter such as 'PP' leaves
          // a count of 1.
          int num = 1;
          if ((c >= '1') && (c <= '9')) {
            p++;
            if (p >= token.Length) {
              return false;
            }

            char d = token[p];
            if ((d >= '0') && (d <= '9')) {
              num = Int32.Parse(token.Substring(p - 1, 2));
              p++;
              // After a two-digit count a letter must still follow, otherwise the parse fails.
              if (p >= token.Length) {
                return false;
              }
            } else {
              num = Int32.Parse(token.Substring(p - 1, 1));
            }

            byte val = KifuUtil.SFENKomaNameWithWhichToValue(token.Substring(p, 1));
            if (val == 0) {
              return false;
            }

            hand[val] = num;
          } else {
            byte val = KifuUtil.SFENKomaNameWithWhichToValue(token.Substring(p, 1));
            if (val == 0) {
              return false;
            }
            hand[val] = num;
          }
        }
      }

      return true;
    }
    #endregion

    /* 指定方向で最初の駒（または盤外）を探す */
    private int Search(int pos, int dir) {
      // Steps from pos by dir until a non-empty cell and returns its unpadded index; pos itself is
      // not examined. The walk ends on a piece or on a wall cell.
      do {
        pos += dir;
      } while (ban[PAD + pos] == 0);

      return pos;
    }

    /* 打歩詰チェック */
    private bool Utifudume(byte which, int to, int[] pin) {
      // Reports whether dropping a pawn on to would be a pawn-drop mate. Only a drop directly in
      // front of the enemy king qualifies (kingG+1 for sente, kingS-1 for gote). The pawn is
      // written into ban for the test and cleared on every return path; the attack tables are not
      // touched.
      if (which == Koma.SENTE) {
        if (kingG + 1 != to) {
          return false;
        }
      } else {
        if (kingS - 1 != to) {
          return false;
        }
      }
      ban[PAD + to] = (byte)(1 | which);

      if (which == Koma.SENTE) {
        // An undefended drop square means the pawn can simply be taken, so it is not mate.
        if (controlS[PAD + to] != 0) {
          // CountMove gives the defender's pieces that may legally reach to, honouring pins; the
          // test goes on only when that mask is exactly 0x2, the step bit for direction index 1,
          // and any other mask returns false.
          if (CountMove(Koma.GOTE, to, pin) == 0x2) {
            for (int i = 0; i < 8; i++) {
              // Mate needs each of the king's eight neighbours to hold its own piece or be
              // attacked by the dropper. NoSenteKiki recounts from ban, so it sees the temporary
              // pawn blocking lines even though controlS was not updated.
              if (!Koma.IsGote(ban[PAD + kingG + KomaMoves.Direction[i]])) {
                if (NoSenteKiki(kingG + KomaMoves.Direction[i])) {
                  ban[PAD + to] = 0;
                  return false;
                }
              }
            }
            ban[PAD + to] = 0;
            return true;
          } else {
            ban[PAD + to] = 0;
            return false;
          }
        } else {
          ban[PAD + to] = 0;
          return false;
        }
      } else {
        // Mirror of the sente case for a gote drop, expecting a mask of 0x40.
        if (controlG[PAD + to] != 0) {
          if (CountMove(Koma.SENTE, to, pin) == 0x40) {
            for (int i = 0; i < 8; i++) {
              if (!Koma.IsSente(ban[PAD + kingS + KomaMoves.Direction[i]])) {
                if (NoGoteKiki(kingS + KomaMoves.Direction[i])) {
                  ban[PAD + to] = 0;
                  return false;
                }
              }
            }
            ban[PAD + to] = 0;
            return true;
          } else {
            ban[PAD + to] = 0;
            return false;
          }
        } else {
          ban[PAD + to] = 0;
          return false;
        }
      }
    }

    /* 玉が逃げる手 */
    private void MoveKing(byte which, ref int teNum, MoveRecord[] teTop, uint kiki) {
      // Adds king moves for which to the eight neighbours. kiki is the checking mask on the king
      // square, or 0 when called from AddMoves. The first step-checker index in kiki is tried
      // first, because kingPos - Direction[check] is the checker's own square and that move
      // captures it; the loop below then skips that index.
      int check = -1;

      int i;
      for (i = 0; i < 8; i++) {
        if ((kiki & (1u << i)) != 0) {
          check = i;
          break;
        }
      }

      if (check >= 0) {
        if (which == Koma.SENTE) {
          byte val = ban[PAD + kingS - KomaMoves.Direction[check]];
          // A target qualifies when it is empty or enemy, is not wall, is unattacked by the
          // recount from ban, and kiki has no bit 23-i, which is slide bit 16+(7-i); for i=2 that
          // is bit 21.
          if (((val == 0) || Koma.IsGote(val))
          &&
              (Koma.WALL != val)
          && NoGoteKiki(kingS - KomaMoves.Direction[check])
          && ((kiki & (1u << (23 - check))) == 0)) {
            AddMove(which, ref teNum, teTop, kingS, -KomaMoves.Direction[check], 0);
          }
        } else {
          // The gote branch tests the same conditions as nested ifs.
          byte val = ban[PAD + kingG - KomaMoves.Direction[check]];
          if ((val == 0) || Koma.IsSente(val)) {
            if (Koma.WALL != val) {
              if (NoSenteKiki(kingG - KomaMoves.Direction[check])
              && ((kiki & (1u << (23 - check))) == 0)) {
                AddMove(which, ref teNum, teTop, kingG, -KomaMoves.Direction[check], 0);
              }
            }
          }
        }
      }

      for (i = 0; i < 8; i++) {
        if (i != check) {
          if (which == Koma.SENTE) {
            byte val = ban[PAD + kingS - KomaMoves.Direction[i]];
            if (((val == 0) || Koma.IsGote(val))
             && (Koma.WALL != val)
             && NoGoteKiki(kingS - KomaMoves.Direction[i])
             && ((kiki & (1u << (23 - i))) == 0)) {
              AddMove(which, ref teNum, teTop, kingS, -KomaMoves.Direction[i], 0);
            }
          } else {
            byte val = ban[PAD + kingG - KomaMoves.Direction[i]];
            if ((val == 0) || Koma.IsSente(val)) {
              if (Koma.WALL != val) {
                if (NoSenteKiki(kingG - KomaMoves.Direction[i])
                 && ((kiki & (1u << (23 - i))) == 0)) {
                  AddMove(which, ref teNum, teTop, kingG, -KomaMoves.Direction[i], 0);
                }
              }
            }
          }
        }
      }
    }

    /* 指定位置へ移動する手 */
    private void MoveTo(byte which, ref int teNum, MoveRecord[] teTop, int to, int[] pin) {
      // Adds moves by which's non-king pieces onto square to, used to capture a checker and to
      // interpose. For each index i it looks back along -Direction[i]: an adjacent own piece is
      // used if it steps or slides that way; past empty squares, only the first piece Search finds
      // is used, and only if it slides. Each move carries that piece's pin entry so AddMove can
      // drop moves off the pin line. The king is left to MoveKing, which tests its targets for
      // attacks.
      for (int i = 0; i < 12; i++) {
        byte val = ban[PAD + to - KomaMoves.Direction[i]];
        if (val == 0) {  /* 空白 */
          int from = Search(to, -KomaMoves.Direction[i]);
          if (Koma.IsWhich(ban[PAD + from], which) && KomaMoves.CanJump[i, ban[PAD + from]]) {
            AddMove(which, ref teNum, teTop, from, to - from, pin[PAD + from]);
          }
        } else if ((Koma.King != Koma.KomaKind(val)) && Koma.IsWhich(val, which)) {
          if (KomaMoves.CanMove[i, val] || KomaMoves.CanJump[i, val]) {
            AddMove(which, ref teNum, teTop, to - KomaMoves.Direction[i], KomaMoves.Direction[i],
                pin[PAD + to - KomaMoves.Direction[i]]);
          }
        }
      }
    }

    /* 駒を打つ手 */
    private void PutTo(byte which, ref int teNum, MoveRecord[] teTop, byte to, int[] pin) {
      // Adds drops onto one empty interposition square. danTo is the rank counted from the
      // dropper's far edge, so gote's rank 9 becomes 1. Pawn and lance need danTo above 1 and
      // knight above 2; each kind held gives one record with from 0.
      int danTo = (to & 0xF);
      if (which == Koma.GOTE) {
        danTo = 10 - danTo;
      }
      // 歩
      if ((hand[which | 1] > 0)
       && (1 < danTo)) {
        int x = (to & 0xF0);
        // A pawn is refused on a file already holding that side's unpromoted pawn, and when
        // Utifudume calls the drop a pawn-drop mate.
        bool fu2 = false;
        for (int y = 1; y <= 9; y++) {
          if (ban[PAD + x + y] == (which | 1)) {
            fu2 = true;
            break;
          }
        }
        if (!fu2) {
          if (!Utifudume(which, to, pin)) {
            teTop[teNum++] = new MoveRecord(0, to, (byte)(which | 1), 0, false);
          }
        }
      }
      // 香
      if ((hand[which | 2] > 0)
       && (1 < danTo)) {
        teTop[teNum++] = new MoveRecord(0, to, (byte)(which | 2), 0, false);
      }
      // 桂
      if ((hand[which | 3] > 0)
       && (2 < danTo)) {
        teTop[teNum++] = new MoveRecord(0, to, (byte)(which | 3), 0, false);
      }

      // Codes which|4 to which|7 have no rank limit here.
      for (int i = 4; i <= 7; i++) {
        if (hand[which | i] > 0) {
          teTop[teNum++] = new MoveRecord(0, to, (byte)(which | i), 0, false);
        }
      }
    }

    /// <summary>
    /// Recomputes sente's attacks on pos from ban alone, in controlS's bit layout. Bit d is set for
    /// a sente piece adjacent at pos-Direction[d] that steps that way; otherwise bit 16+d is set
    /// when the first piece beyond is a sente slider in that direction. Unlike the tables it sees
    /// temporary edits to ban, and a king still standing on its square blocks lines through it
    /// here.
    /// </summary>
    private uint CountControlS(int pos) {
      uint count = 0;

      uint bit = 1;
      uint bitJ = 0x10000;
      uint dir = 0;
      while (dir < 12) {
        byte koma = ban[PAD + pos - KomaMoves.Direction[dir]];
        byte koma2 = ban[PAD + Search(pos, -KomaMoves.Direction[dir])];
        if (KomaMoves.CanMove[dir, koma] && Koma.IsSente(koma)) {
          count |= bit;
        } else if (KomaMoves.CanJump[dir, koma2] && Koma.IsSente(koma2)) {
          count |= bitJ;
        }
        dir++;
        bit <<= 1;
        bitJ <<= 1;
      }

      return count;
    }

    /// <summary>
    /// Gote counterpart of CountControlS.
    /// </summary>
    private uint CountControlG(int pos) {
      uint count = 0;

      uint bit = 1;
      uint bitJ = 0x10000;
      uint dir = 0;
      while (dir < 12) {
        byte koma = ban[PAD + pos - KomaMoves.Direction[dir]];
        byte koma2 = ban[PAD + Search(pos, -KomaMoves.Direction[dir])];
        if (KomaMoves.CanMove[dir, koma] && Koma.IsGote(koma)) {
          count |= bit;
        } else if (KomaMoves.CanJump[dir, koma2] && Koma.IsGote(koma2)) {
          count |= bitJ;
        }
        dir++;
        bit <<= 1;
        bitJ <<= 1;
      }

      return count;
    }

    private bool NoSenteKiki(int pos) {
      return (0 == CountControlS(pos));
    }

    private bool NoGoteKiki(int pos) {
      return (0 == CountControlG(pos));
    }

    /// <summary>
    /// Builds which's attack mask on pos like CountControlS but leaves out pinned pieces: a piece
    /// counts only when its pin entry is 0 or the direction lies along the pin line, either way. A
    /// step hit skips the slide test for that index; a pinned adjacent piece falls through to the
    /// slide test, where Search returns that same piece.
    /// </summary>
    private uint CountMove(byte which, int pos, int[] pin) {
      uint count = 0;

      uint bit = 1;
      uint bitJ = 0x10000;

      for (uint dir = 0; dir < 12; dir++, bit <<= 1, bitJ <<= 1) {
        byte koma = ban[PAD + pos - KomaMoves.Direction[dir]];
        int pin_koma = pin[PAD + pos - KomaMoves.Direction[dir]];

        byte koma2 = ban[PAD + Search(pos, -KomaMoves.Direction[dir])];
        int pin_koma2 = pin[PAD + Search(pos, -KomaMoves.Direction[dir])];

        if (KomaMoves.CanMove[dir, koma] && Koma.IsWhich(koma, which)) {
          if ((0 == pin_koma)
           || (KomaMoves.Direction[dir] == pin_koma)
           || (KomaMoves.Direction[dir] == -pin_koma)) {
            count |= bit;
            continue;
          }
        }

        if (KomaMoves.CanJump[dir, koma2] && Koma.IsWhich(koma2, which)) {
          if ((0 == pin_koma2)
           || (KomaMoves.Direction[dir] == pin_koma2)
           || (KomaMoves.Direction[dir] == -pin_koma2)) {
            count |= bitJ;
          }
        }
      }

      return count;
    }

    /// <summary>
    /// Dispatches one board piece at from to AddMove for single steps or AddStraight for slides.
    /// Diffs are in file*16+rank units: -1 is one rank toward rank 1 (sente's forward), ±16 one
    /// file, ±15 and ±17 diagonals, and sente's knight 14 and -18 are one file either way and two
    /// ranks forward. The king goes to MoveKing with kiki 0, so its pin entry is not used.
    /// </summary>
    private void AddMoves(byte which, ref int teNum, MoveRecord[] teBuf, byte from, int pin) {
      switch (ban[PAD + from]) {
        case Koma.SentePawn:
          AddMove(which, ref teNum, teBuf, from, -1, pin);
          break;
        case Koma.GotePawn:
          AddMove(which, ref teNum, teBuf, from, 1, pin);
          break;
        case Koma.SenteLance:
          AddStraight(which, ref teNum, teBuf, from, -1, pin);
          break;
        case Koma.GoteLance:
          AddStraight(which, ref teNum, teBuf, from, 1, pin);
          break;
        case Koma.SenteKnight:
          AddMove(which, ref teNum, teBuf, from, 14, pin);
          AddMove(which, ref teNum, teBuf, from, -18, pin);
          break;
        case Koma.GoteKnight:
          AddMove(which, ref teNum, teBuf, from, -14, pin);
          AddMove(which, ref teNum, teBuf, from, 18, pin);
          break;
        case Koma.SenteSilverGeneral:
          AddMove(which, ref teNum, teBuf, from, -1, pin);
          AddMove(which, ref teNum, teBuf, from, -17, pin);
          AddMove(which, ref teNum, teBuf, from, 15, pin);
          AddMove(which, ref teNum, teBuf, from, 17, pin);
          AddMove(which, ref teNum, teBuf, from, -15, pin);
          break;
        case Koma.GoteSilverGeneral:
          AddMove(which, ref teNum, teBuf, from, 1, pin);
          AddMove(which, ref teNum, teBuf, from, 17, pin);
          AddMove(which, ref teNum, teBuf, from, -15, pin);
          AddMove(which, ref teNum, teBuf, from, -17, pin);
          AddMove(which, ref teNum, teBuf, from, 15, pin);
          break;
        case Koma.SenteGoldGeneral:
        case Koma.SenteTokin:
        case Koma.SentePromotedLance:
        case Koma.SentePromotedKnight:
        case Koma.SentePromotedSilver:
          AddMove(which, ref teNum, teBuf, from, -1, pin);
          AddMove(which, ref teNum, teBuf, from, -17, pin);
          AddMove(which, ref teNum, teBuf, from, 15, pin);
          AddMove(which, ref teNum, teBuf, from, 1, pin);
          AddMove(which, ref teNum, teBuf, from, -16, pin);
          AddMove(which, ref teNum, teBuf, from, 16, pin);
          break;
        case Koma.GoteGoldGeneral:
        case Koma.GoteTokin:
        case Koma.GotePromotedLance:
        case Koma.GotePromotedKnight:
        case Koma.GotePromotedSilver:
          AddMove(which, ref teNum, teBuf, from, 1, pin);
          AddMove(which, ref teNum, teBuf, from, 17, pin);
          AddMove(which, ref teNum, teBuf, from, -15, pin);
          AddMove(which, ref teNum, teBuf, from, -1, pin);
          AddMove(which, ref teNum, teBuf, from, -16, pin);
          AddMove(which, ref teNum, teBuf, from, 16, pin);
          break;
        case Koma.SenteBishop:
        case Koma.GoteBishop:
          AddStraight(which, ref teNum, teBuf, from, 17, pin);
          AddStraight(which, ref teNum, teBuf, from, -17, pin);
          AddStraight(which, ref teNum, teBuf, from, 15, pin);
          AddStraight(which, ref teNum, teBuf, from, -15, pin);
          break;
        case Koma.SenteRook:
        case Koma.GoteRook:
          AddStraight(which, ref teNum, teBuf, from, 1, pin);
          AddStraight(which, ref teNum, teBuf, from, -1, pin);
          AddStraight(which, ref teNum, teBuf, from, -16, pin);
          AddStraight(which, ref teNum, teBuf, from, 16, pin);
          break;
        case Koma.SenteHorse:
        case Koma.GoteHorse:
          AddMove(which, ref teNum, teBuf, from, 1, pin);
          AddMove(which, ref teNum, teBuf, from, 16, pin);
          AddMove(which, ref teNum, teBuf, from, -16, pin);
          AddMove(which, ref teNum, teBuf, from, -1, pin);
          AddStraight(which, ref teNum, teBuf, from, 17, pin);
          AddStraight(which, ref teNum, teBuf, from, -17, pin);
          AddStraight(which, ref teNum, teBuf, from, 15, pin);
          AddStraight(which, ref teNum, teBuf, from, -15, pin);
          break;
        case Koma.SenteDragon:
        case Koma.GoteDragon:
          AddMove(which, ref teNum, teBuf, from, 17, pin);
          AddMove(which, ref teNum, teBuf, from, -15, pin);
          AddMove(which, ref teNum, teBuf, from, -17, pin);
          AddMove(which, ref teNum, teBuf, from, 15, pin);
          AddStraight(which, ref teNum, teBuf, from, 1, pin);
          AddStraight(which, ref teNum, teBuf, from, -1, pin);
          AddStraight(which, ref teNum, teBuf, from, -16, pin);
          AddStraight(which, ref teNum, teBuf, from, 16, pin);
          break;
        case Koma.SenteKing:
        case Koma.GoteKing:
          MoveKing(which, ref teNum, teBuf, 0);
          break;
        default:
          break;
      }
    }

    /// <summary>
    /// Adds every empty square along dir, then the blocking square unless it holds which's own
    /// piece. The pin is tested once for the whole ray, so each AddMove gets pin 0.
    /// </summary>
    private void AddStraight(byte which, ref int teNum, MoveRecord[] teBuf, byte from, int dir, int pin) {
      if ((0 == pin) || (pin == dir) || (pin == -dir)) {
        int diff;
        for (diff = dir; ban[PAD + from + diff] == 0; diff += dir) {
          AddMove(which, ref teNum, teBuf, from, diff, 0);
        }

        if (!Koma.IsWhich(ban[PAD + from + diff], which)) {
          AddMove(which, ref teNum, teBuf, from, diff, 0);
        }
      }
    }

    /* 盤面上の駒を動かす手 */
    private void AddMove(byte which, ref int teNum, MoveRecord[] teBuf, int from, int diff, int pin) {
      // Appends records for one step from from to from+diff when the pin allows it (0, or diff
      // along the pin line either way) and the target is not own. Moves that would leave a piece
      // unable to move again are added only promoted: a sente knight to ranks 1–2, a sente lance
      // or pawn to rank 1, a gote knight to 8–9, a gote lance or pawn to 9. Otherwise, reaching
      // the promotion zone at either end adds a promoted record before the unpromoted one; a sente
      // silver going from rank 4 to rank 3 gives two records.
      int to = from + diff;
      // The low nibble of a square index is its rank.
      int danTo = to & 0xF;
      int danFrom = from & 0xF;

      if ((0 == pin) || (pin == diff) || (pin == -diff)) {
        if (!Koma.IsWhich(ban[PAD + to], which)) {
          if ((ban[PAD + from] == Koma.SenteKnight) && (danTo <= 2)) {
            teBuf[teNum++] = new MoveRecord(from, (byte)to, ban[PAD + from], ban[PAD + to], true);
            return;
          }
          if ((ban[PAD + from] == Koma.SenteLance) || (ban[PAD + from] == Koma.SentePawn)) {
            if (danTo <= 1) {
              teBuf[teNum++] = new MoveRecord(from, (byte)to, ban[PAD + from], ban[PAD + to], true);
              return;
            }
          }
          if ((ban[PAD + from] == Koma.GoteKnight) && (danTo >= 8)) {
            teBuf[teNum++] = new MoveRecord(from, (byte)to, ban[PAD + from], ban[PAD + to], true);
            return;
          }
          if ((ban[PAD + from] == Koma.GoteLance) || (ban[PAD + from] == Koma.GotePawn)) {
            if (danTo >= 9) {
              teBuf[teNum++] = new MoveRecord(from, (byte)to, ban[PAD + from], ban[PAD + to], true);
              return;
            }
          }
          // The zone is ranks 1–3 for sente and 7–9 for gote, and CanPromote filters out pieces
          // that cannot promote.
          if (which == Koma.SENTE) {
            if ((danFrom <= 3) || (danTo <= 3)) {
              if (KomaMoves.CanPromote[ban[PAD + from]]) {
                teBuf[teNum++] = new MoveRecord(from, (byte)to, ban[PAD + from], ban[PAD + to], true);
              }
            }
          } else if (which == Koma.GOTE) {
            if ((danFrom >= 7) || (danTo >= 7)) {
              if (KomaMoves.CanPromote[ban[PAD + from]]) {
                teBuf[teNum++] = new MoveRecord(from, (byte)to, ban[PAD + from], ban[PAD + to], true);
              }
            }
          }
          teBuf[teNum++] = new MoveRecord(from, (byte)to, ban[PAD + from], ban[PAD + to], false);
        }
      }
    }

    /* 玉に対してピンされている駒の方向を記録する */
    private void MakePinInf(int[] pin) {
      // Marks pinned pieces in pin, indexed by padded square. From each king it looks along the
      // eight line directions for the first piece. If that piece belongs to the king's side and
      // carries the opponent's slide bit 16+i, a slider behind it is aimed at the king, and pin
      // gets Direction[i]. Unpinned squares keep 0, and direction indices 8–11 are not examined.
      if (0 != kingS) {
        for (int i = 0; i < 8; i++) {
          int pos = Search(kingS, -KomaMoves.Direction[i]);
          if (Koma.WALL != ban[PAD + pos]) {
            if (Koma.IsSente(ban[PAD + pos])) {
              if (0 != (controlG[PAD + pos] & (1u << (16 + i)))) {
                pin[PAD + pos] = KomaMoves.Direction[i];
              }
            }
          }
        }
      }

      if (0 != kingG) {
        for (int i = 0; i < 8; i++) {
          int pos = Search(kingG, -KomaMoves.Direction[i]);
          if (Koma.WALL != ban[PAD + pos]) {
            if (Koma.IsGote(ban[PAD + pos])) {
              if (0 != (controlS[PAD + pos] & (1u << (16 + i)))) {
                pin[PAD + pos] = KomaMoves.Direction[i];
              }
            }
          }
        }
      }
    }

    /* 王手回避手生成 */
    private int AntiCheck(byte which, MoveRecord[] teBuf, int[] pin, uint kiki) {
      // Generates replies to check from kiki, the opponent's mask on the king square. With more
      // than one bit set (kiki & (kiki-1) nonzero) only king moves are tried. With one bit, its
      // index dir locates the checker: below 16 it is an adjacent stepper, otherwise a slider
      // found by Search. Then come captures by other pieces, king moves, and for a slider, moves
      // and drops onto each empty square between; a rook three squares away leaves two squares,
      // each tried with MoveTo and PutTo.
      int teNum = 0;

      if ((kiki & (kiki - 1)) != 0) {
        MoveKing(which, ref teNum, teBuf, kiki); /* 2駒以上は玉を逃げる */
      } else {
        int kingPos = (which == Koma.SENTE) ? kingS : kingG;

        int dir;
        // With a single bit set, dir ends at that bit's index; for kiki = 0x40000 it stops at 18,
        // a slide along Direction[2].
        for (dir = 0; dir <= 31; dir++) {
          if (kiki == (1u << dir)) {
            break;
          }
        }

        int checkPos;
        /* 王手している駒を取る */
        if (dir < 16) {
          checkPos = kingPos - KomaMoves.Direction[dir];
        } else {
          checkPos = Search(kingPos, -KomaMoves.Direction[dir - 16]);
        }
        // MoveTo leaves the king out, so a king capture of the checker comes only from MoveKing.
        MoveTo(which, ref teNum, teBuf, checkPos, pin);
        MoveKing(which, ref teNum, teBuf, kiki);
        /* 合駒 */
        if (dir >= 16) {
          int pos;
          /* 移動 */
          for (pos = kingPos - KomaMoves.Direction[dir - 16]; ban[PAD + pos] == 0;
               pos -= KomaMoves.Direction[dir - 16]) {
            MoveTo(which, ref teNum, teBuf, pos, pin);
          }
          /* 駒打ち */
          for (pos = kingPos - KomaMoves.Direction[dir - 16]; ban[PAD + pos] == 0;
               pos -= KomaMoves.Direction[dir - 16]) {
            PutTo(which, ref teNum, teBuf, (byte)pos, pin);
          }
        }
      }

      return teNum;
    }

    /* 合法手を生成 */
    public int MakeLegalMoves(MoveRecord[] teBuf) {
      // Generates moves for the side in Turn into teBuf, which must be large enough for all of
      // them, and returns how many were written; pin data is built fresh from the attack tables.
      return MakeLegalMoves(Turn, teBuf, null);
    }

    /* 合法手を生成 */
    private int MakeLegalMoves(byte which, MoveRecord[] teBuf, int[] pin) {
      // When pin is null it is filled by MakePinInf. If which's king is in check, only AntiCheck's
      // replies are returned; otherwise every own piece goes through AddMoves, and then drops are
      // listed.
      int[] pinInf = new int[192];
      int teNum = 0;

      if (null == pin) {
        MakePinInf(pinInf);
        pin = pinInf;
      }

      /* 先手玉に王手がかっている */
      if (which == Koma.SENTE) {
        if (IsSenteKingInCheck()) {
          return AntiCheck(which, teBuf, pin, controlG[PAD + kingS]);
        }
      } else if (which == Koma.GOTE) {
        /* 後手玉に王手がかっている */
        if (IsGoteKingInCheck()) {
          return AntiCheck(which, teBuf, pin, controlS[PAD + kingG]);
        }
      }

      for (byte dan = 16; dan <= 144; dan += 16) {
        for (byte x = 1; x <= 9; x++) {
          if (Koma.IsWhich(ban[PAD + dan + x], which)) {
            AddMoves(which, ref teNum, teBuf, (byte)(dan + x), pin[PAD + dan + x]);
          }
        }
      }

      // Pawn drops skip files holding an own unpromoted pawn, use ranks 2–9 for sente and 1–8 for
      // gote, need an empty square and must not be a pawn-drop mate. Here x is the file base (16
      // to 144) and y the rank.
      if (hand[which | 1] > 0) { // 歩
        for (byte x = 16; x <= 144; x += 16) {
          bool fu2 = false;
          for (byte y = 1; y <= 9; y++) {
            if (ban[PAD + x + y] == (which | 1)) {
              fu2 = true;
              break;
            }
          }

          if (!fu2) {
            byte from;
            byte to;
            if (which == Koma.SENTE) {
              from = 2;
              to = 9;
            } else {
              from = 1;
              to = 8;
            }
            for (byte y = from; y <= to; y++) {
              if ((0 == ban[PAD + y + x])
               && !Utifudume(which, y + x, pin)) {
                teBuf[teNum++] = new MoveRecord(0, (byte)(x + y), (byte)(which | 1), 0, false);
              }
            }
          }
        }
      }

      if (hand[which | 2] > 0) { // 香
        for (byte x = 16; x <= 144; x += 16) {
          byte from;
          byte to;
          if (which == Koma.SENTE) {
            from = 2;
            to = 9;
          } else {
            from = 1;
            to = 8;
          }
          for (byte y = from; y <= to; y++) {
            if (0 == ban[PAD + y + x]) {
              teBuf[teNum++] = new MoveRecord(0, (byte)(x + y), (byte)(which | 2), 0, false);
            }
          }
        }
      }

      // Knights use ranks 3–9 or 1–7 so they keep a legal move, and codes which|4 to which|7 go on
      // any empty square.
      if (hand[which | 3] > 0) { // 桂
        for (byte x = 16; x <= 144; x += 16) {
          byte from;
          byte to;
          if (which == Koma.SENTE) {
            from = 3;
            to = 9;
          } else {
            from = 1;
            to = 7;
          }
          for (byte y = from; y <= to; y++) {
            if (0 == ban[PAD + y + x]) {
              teBuf[teNum++] = new MoveRecord(0, (byte)(x + y), (byte)(which | 3), 0, false);
            }
          }
        }
      }

      for (int i = 4; i <= 7; i++) {
        if (hand[which | i] > 0) {
          for (byte x = 16; x <= 144; x += 16) {
            for (byte y = 1; y <= 9; y++) {
              if (0 == ban[PAD + y + x]) {
                teBuf[teNum++] = new MoveRecord(0, (byte)(x + y), (byte)(which | i), 0, false);
              }
            }
          }
        }
      }

      return teNum;
    }

    /// <summary>
    /// Applies a move and updates both attack tables incrementally instead of calling InitControl.
    /// It removes the mover's old attacks and vacates From, then extends rays that passed through
    /// From. It next takes any captured piece into hand and erases its attacks, or else cuts rays
    /// at To. Finally it places the piece, adds its new attacks and updates the king square. The
    /// moving side comes from te.Which; Turn is only flipped, and no legality check is made.
    /// </summary>
    public void Move(MoveRecord te) {
      ToggleTurn();

      byte which = te.Which;

      uint bit;
      uint bitJ;

      // For a board move, step bits around From are cleared for all 12 indices and slide bits
      // along each ray the piece owns; only the piece on From can set those bits, so clearing
      // unconditionally removes nothing else.
      if (!te.IsMochigoma) {
        int dir = 0;
        bit = 1;
        bitJ = 0x10000;
        while (dir < 12) {
          if (which == Koma.SENTE) {
            controlS[PAD + te.From + KomaMoves.Direction[dir]] &= ~bit;
          } else {
            controlG[PAD + te.From + KomaMoves.Direction[dir]] &= ~bit;
          }
          if (KomaMoves.CanJump[dir, te.Piece]) {
            int pos = te.From;
            do {
              pos += KomaMoves.Direction[dir];
              if (which == Koma.SENTE) {
                controlS[PAD + pos] &= ~bitJ;  /* 移動する前の位置 */
              } else {
                controlG[PAD + pos] &= ~bitJ;  /* 移動する前の位置 */
              }
            } while (0 == ban[PAD + pos]);
          }

          dir++;
          bit <<= 1;
          bitJ <<= 1;
        }
        // From is emptied only after its own rays are cleared and before rays through it are
        // extended.
        ban[PAD + te.From] = 0;

        bit = 1;
        bitJ = 0x10000;
        // Any slider whose ray stopped at From (slide bit set there) now sees further, so its bit
        // is carried past From up to and including the next occupied cell. This runs before the
        // cut at To, so a freed ray that reaches To is trimmed back there.
        for (uint jumpDir = 0; jumpDir < 8; jumpDir++) {
          int step = KomaMoves.Direction[jumpDir];
          if (0 != (controlS[PAD + te.From] & bitJ)) {
            int pos = te.From;
            do {
              pos += step;
              controlS[PAD + pos] |= bitJ;
            } while (ban[PAD + pos] == 0);
          }
          if (0 != (controlG[PAD + te.From] & bitJ)) {
            int pos = te.From;
            do {
              pos += step;
              controlG[PAD + pos] |= bitJ;
            } while (0 == ban[PAD + pos]);
          }
          bitJ <<= 1;
        }
      } else {
        // A drop takes te.Piece, the full code with side bits, out of hand.
        hand[te.Piece]--;
      }

      // A captured piece goes into the mover's hand as its unpromoted kind with the mover's side
      // bits, and its attacks are erased from the opponent's table. Rays through To need no cut,
      // because the captured piece already blocked them.
      if (ban[PAD + te.To] != 0) {
        hand[which | Koma.KomaKindNormal(ban[PAD + te.To])]++;

        bit = 1;
        bitJ = 0x10000;
        for (uint dir = 0; dir < 12; dir++) {
          int step = KomaMoves.Direction[dir];
          if (KomaMoves.CanJump[dir, ban[PAD + te.To]]) {
            int pos = te.To;
            do {
              pos += step;
              if (which == Koma.SENTE) {
                controlG[PAD + pos] &= ~bitJ;
              } else {
                controlS[PAD + pos] &= ~bitJ;
              }
            } while (ban[PAD + pos] == 0);
          } else {
            int pos = te.To + step;
            if (which == Koma.SENTE) {
              controlG[PAD + pos] &= ~bit;
            } else {
              controlS[PAD + pos] &= ~bit;
            }
          }

          bit <<= 1;
          bitJ <<= 1;
        }
      } else {
        // When To was empty, rays of either side passing through it are cut: the slide bit is
        // cleared beyond To up to and including the next occupied cell. To itself keeps the bit,
        // since the arriving piece becomes the blocker attacked along that ray.
        bitJ = 0x10000;
        for (uint dir = 0; dir < 8; dir++) {
          int step = KomaMoves.Direction[dir];
          if (0 != (controlS[PAD + te.To] & bitJ)) {
            int pos = te.To;
            do {
              pos += step;
              controlS[PAD + pos] &= ~bitJ;
            } while (ban[PAD + pos] == 0);
          }
          if (0 != (controlG[PAD + te.To] & bitJ)) {
            int pos = te.To;
            do {
              pos += step;
              controlG[PAD + pos] &= ~bitJ;  /* to点より彼方数歩に及ぶこともあり */
            } while (ban[PAD + pos] == 0);
          }
          bitJ <<= 1;
        }
      }

      // With Promote set, the stored code is Koma.Promote of te.Piece, and the new attacks below
      // are drawn from that stored code.
      if (te.Promote) {
        ban[PAD + te.To] = Koma.Promote(te.Piece);
      } else {
        ban[PAD + te.To] = te.Piece;
      }

      {
        // New attacks are drawn as in InitControl, after ban[To] is set, so CanJump and CanMove
        // see the code actually placed.
        int dir = 0;
        bit = 1;
        bitJ = 0x10000;
        while (dir < 12) {
          if (KomaMoves.CanJump[dir, ban[PAD + te.To]]) {
            int pos = te.To;
            do {
              pos += KomaMoves.Direction[dir];
              if (which == Koma.SENTE) {
                controlS[PAD + pos] |= bitJ; /* 移動した後の位置 */
              } else {
                controlG[PAD + pos] |= bitJ; /* 移動した後の位置 */
              }
            } while (0 == ban[PAD + pos]);
          } else if (KomaMoves.CanMove[dir, ban[PAD + te.To]]) {
            if (which == Koma.SENTE) {
              controlS[PAD + te.To + KomaMoves.Direction[dir]] |= bit;
            } else {
              controlG[PAD + te.To + KomaMoves.Direction[dir]] |= bit;
            }
          }

          dir++;
          bit <<= 1;
          bitJ <<= 1;
        }
      }

      // King tracking compares te.Piece, not the stored code.
      if (te.Piece == Koma.SenteKing) {
        kingS = te.To;
      }

      if (te.Piece == Koma.GoteKing) {
        kingG = te.To;
      }
    }
  }
}
