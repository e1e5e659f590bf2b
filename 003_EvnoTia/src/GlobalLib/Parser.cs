/*
 * Evaluates arithmetic text to a double with a table-driven shift-reduce parser. NextToken scans
 * numbers, operators, parentheses, the MOD word and named functions from Input. Parse drives a
 * state loop over a stack of TokenRec records: Shift pushes the current token, and Reduce pops one
 * rule's records, computes its value and pushes the result under the state chosen by GotoState.
 * Position, CurrToken, TokenType, TokenLen and the error fields are shared instance state, so an
 * instance holds one evaluation at a time. Callers set Input, call Parse, then read ParseValue or
 * Error; ParseString and ParseCondition wrap this for one expression or one comparison.
 */
namespace GlobalLib
{
    using System;
    using System.Collections;
    using System.Globalization;

    public class Parser
    {
        /// <summary>
        /// Push refuses a record once StackTop reaches this value, so the stack holds at most 16
        /// records and deeper nesting ends with ErrParserStack.
        /// </summary>
        private const int ParserStackSize = 15;
        private const int MaxFuncNameLen = 5;
        /// <summary>
        /// Bound on the argument given to Math.Exp by ^ and EXP; anything beyond plus or minus
        /// ExpLimit sets MathError instead of being evaluated.
        /// </summary>
        private const int ExpLimit = 11356;
        /// <summary>
        /// Maximum number of exponent digits read after an E; further digits are left for the next
        /// token.
        /// </summary>
        private const int MaxExpLen = 4;
        private const int TotalErrors = 7;
        /// <summary>
        /// Codes stored in TokenError and turned into text by processError; 0 means no syntax
        /// error, while ErrDivByZero goes into the public ErrorNum instead.
        /// </summary>
        private const int ErrParserStack = 1;
        private const int ErrBadRange = 2;
        private const int ErrExpression = 3;
        private const int ErrOperator = 4;
        private const int ErrOpenParen = 5;
        private const int ErrOpCloseParen = 6;
        private const int ErrInvalidNum = 7;
        public const int ErrDivByZero = 8;
        /// <summary>
        /// Set only on division by zero in Reduce; Parse does not clear it, so it keeps its value
        /// across later calls on the same instance.
        /// </summary>
        public int ErrorNum;
        /// <summary>
        /// Working record: NextToken fills Value or FuncName, Shift stamps a state on it and pushes
        /// a copy, and Reduce writes each rule's result here before pushing it.
        /// </summary>
        private TokenRec CurrToken;
        private char DecimalPointChar = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator[0];
        /// <summary>
        /// Set by evaluation failures and by the '!' token; unlike TokenError it does not stop the
        /// parse loop, it only makes Parse report failure at the end.
        /// </summary>
        private bool MathError;
        /// <summary>
        /// Parse stack of TokenRec copies; the bottom record carries state 0 and every other record
        /// the state reached after its shift or reduction.
        /// </summary>
        private ArrayList Stack;
        /// <summary>
        /// Index of the top record, or -1 when the stack is empty.
        /// </summary>
        private int StackTop
        {
            get
            {
                return this.Stack.Count - 1;
            }
        }
        /// <summary>
        /// Nonzero syntax error code; the Parse loop ends once it is set.
        /// </summary>
        private int TokenError;
        /// <summary>
        /// NextToken first stores the token's start position here and then the token's length,
        /// which is 0 for EOL, '!' and Bad; error branches subtract it from Position so the
        /// reported position points at the token's start.
        /// </summary>
        private int TokenLen;
        private TokenTypes TokenType;
        /// <summary>
        /// Scan position in Input; after a failure it is the number appended to Error.
        /// </summary>
        public int Position;
        public string Error;
        public string Input;
        public double ParseValue;

        public Parser()
        {
            this.Input = "";
            this.Stack = new ArrayList();
            this.CurrToken = new TokenRec();
            this.MathError = false;
        }

        /// <summary>
        /// Builds Error from TokenError and appends the position. Code 0 means the failure came
        /// from MathError, so the existing Error text is wrapped, and division by zero fills that
        /// text first. Example: "(1+2" reaches end of input inside the parentheses and gives "Error
        /// opcloseparen at position: 4".
        /// </summary>
        private void processError()
        {
            switch (this.TokenError)
            {
                case ErrBadRange:
                    this.Error = "Bad range";
                    break;

                case ErrExpression:
                    this.Error = "Error in expression";
                    break;

                case ErrOperator:
                    this.Error = "Error in operator";
                    break;

                case ErrOpenParen:
                    this.Error = "Error openparen";
                    break;

                case ErrOpCloseParen:
                    this.Error = "Error opcloseparen";
                    break;

                case ErrInvalidNum:
                    this.Error = "Invalidnum";
                    break;

                case 0:
                    this.Error = ("Mathematical error: '" + this.Error + "'");
                    break;

                case ErrParserStack:
                    this.Error = "Error in parse";
                    break;
            }
            this.Error = this.Error + " at position: " + this.Position.ToString();
        }

        /// <summary>
        /// Picks the state to push after a reduction from the state now exposed on top of the stack
        /// and the rule number. Rules fall into result levels: 1 to 3 give a sum, 4 to 6 a product,
        /// 7, 8 and 100 the MOD and power level, 9 and 10 a signed factor, 11 and 12 the level
        /// above it, and higher rules a primary such as a number, a parenthesised expression or a
        /// function call. Example: reducing a number by rule 15 over state 0 yields 8.
        /// </summary>
        private int GotoState(int Production)
        {
            int state = ((TokenRec)this.Stack[this.StackTop]).State;
            if (Production <= 3)
            {
                switch (state)
                {
                    case 0:
                        return 1;

                    case 9:
                        return 0x13;

                    case 20:
                        return 0x1c;
                }
                return state;
            }
            if (Production <= 6)
            {
                switch (state)
                {
                    case 0:
                    case 9:
                    case 20:
                        return 2;

                    case 12:
                        return 0x15;

                    case 13:
                        return 0x16;
                }
                return state;
            }
            // Rule 100 shares this group with 7 and 8, so a MOD result returns to state 3 where
            // another MOD can follow; MOD groups to the left, and 17 MOD 10 MOD 4 is (17 MOD 10)
            // MOD 4 = 3. From state 40 the right operand goes to state 80, which applies rule 100.
            if ((Production <= 8) || (Production == 100))
            {
                switch (state)
                {
                    case 0:
                    case 9:
                    case 12:
                    case 13:
                    case 20:
                        return 3;

                    case 14:
                        return 0x17;

                    case 15:
                        return 0x18;

                    case 0x10:
                        return 0x19;

                    case 40:
                        return 80;
                }
                return state;
            }
            if (Production <= 10)
            {
                switch (state)
                {
                    case 0:
                    case 9:
                    case 12:
                    case 13:
                    case 14:
                    case 15:
                    // Including state 16 lets the right operand of ^ start another ^, so powers
                    // group to the right: 2^3^2 is 2^9 = 512.
                    case 0x10:
                    case 20:
                    case 40:
                        return 4;
                }
                return state;
            }
            if (Production <= 12)
            {
                switch (state)
                {
                    case 0:
                    case 9:
                    case 12:
                    case 13:
                    case 14:
                    case 15:
                    case 0x10:
                    case 20:
                    case 40:
                        return 6;

                    // After a unary minus the operand goes to state 17, which applies rule 9;
                    // state 5 is absent from the power groups, so the minus takes only a primary.
                    case 5:
                        return 0x11;
                }
                return state;
            }
            switch (state)
            {
                case 0:
                case 5:
                case 9:
                case 12:
                case 13:
                case 14:
                case 15:
                case 0x10:
                case 20:
                case 40:
                    return 8;
            }
            return state;
        }

        /// <summary>
        /// Reads the whole run of letters, digits and underscores at Position and compares it
        /// upper-cased with S; only an exact whole-word match is consumed, and the upper-case name
        /// is recorded in CurrToken.FuncName. Because the full word is compared, ROUNDUP never
        /// matches ROUND and SQRT never matches SQR, so the order of the checks in NextToken does
        /// not change the result.
        /// </summary>
        private bool IsFunc(string S)
        {
            int position = this.Position;
            string str = "";
            while ((position < this.Input.Length) && (char.IsLetterOrDigit(this.Input, position) || (this.Input[position] == '_')))
            {
                str = str + this.Input[position];
                position++;
            }
            if (str.ToUpper() == S)
            {
                int length = S.Length;
                this.CurrToken.FuncName = this.Input.Substring(this.Position, length).ToUpper();
                this.Position += length;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Skips spaces, classifies the token at Position and advances past it, leaving Position
        /// unchanged for EOL, '!' and unrecognised characters. Only the space character is skipped,
        /// so a tab is a Bad token.
        /// </summary>
        private TokenTypes NextToken()
        {
            TokenTypes tokenType = TokenTypes.Bad;
            while ((this.Position < this.Input.Length) && (this.Input[this.Position] == ' '))
            {
                this.Position++;
            }
            // Holds the start position for now; each successful branch turns it into a length by
            // subtracting it from the new Position.
            this.TokenLen = this.Position;
            if (this.Position >= this.Input.Length)
            {
                tokenType = TokenTypes.EOL;
                this.TokenLen = 0;
                return tokenType;
            }
            // Upper-casing makes letter tests case-insensitive; digits and operator symbols are
            // unaffected.
            char c = this.Input.ToUpper()[this.Position];
            // '!' becomes ERR; where an operand is expected, Parse marks a math error and stops.
            if (c == '!')
            {
                tokenType = TokenTypes.ERR;
                this.TokenLen = 0;
                return tokenType;
            }
            if (char.IsDigit(c) || (c == this.DecimalPointChar))
            {
                string value = "";
                int position = this.Position;
                for (bool flag = false; (position < this.Input.Length) && (char.IsDigit(this.Input[position]) || ((this.Input[position] == this.DecimalPointChar) && !flag)); position++)
                {
                    value = value + this.Input[position];
                    if (c == this.DecimalPointChar)
                    {
                        flag = true;
                    }
                }
                // A lone separator with no digits, as in ".+1", is Bad rather than zero.
                if ((position == (this.Position + 1)) && (c == this.DecimalPointChar))
                {
                    tokenType = TokenTypes.Bad;
                    this.TokenLen = 0;
                    return tokenType;
                }
                // Optional exponent: an E, an optional sign and up to MaxExpLen digits, so 2.5E-3
                // reads as 0.0025.
                if ((position < this.Input.Length) && (this.Input.ToUpper()[position] == 'E'))
                {
                    value = value + "E";
                    position++;
                    if ((this.Input[position] == '+') || (this.Input[position] == '-'))
                    {
                        value = value + this.Input[position];
                        position++;
                    }
                    for (int i = 1; (position < this.Input.Length) && (char.IsDigit(this.Input[position]) && (i <= MaxExpLen)); i++)
                    {
                        value = value + this.Input[position];
                        position++;
                    }
                }
                // Prefixes 0 so that .5 is converted as 0.5.
                if (value[0] == this.DecimalPointChar)
                {
                    value = "0" + value;
                }
                try
                {
                    this.CurrToken.Value = Convert.ToDouble(value);
                }
                catch
                {
                    // On a conversion failure both flags are set and Bad is returned without
                    // advancing Position.
                    this.MathError = true;
                    this.TokenError = ErrInvalidNum;
                    return tokenType;
                }
                tokenType = TokenTypes.Num;
                this.Position = position;
                this.TokenLen = this.Position - this.TokenLen;
                return tokenType;
            }
            // Letters must spell one of the listed function names or MOD; any other word, such as
            // a variable name, is Bad.
            if (char.IsLetter(c))
            {
                if ((((((this.IsFunc("ABS") || this.IsFunc("ATAN")) || this.IsFunc("COS")) || this.IsFunc("EXP")) || this.IsFunc("LN")) || this.IsFunc("ROUND")) || this.IsFunc("ROUNDUP") || (((this.IsFunc("SIN") || this.IsFunc("SQRT")) || this.IsFunc("SQR")) || this.IsFunc("TRUNC")))
                {
                    // A function name must be followed by '(' in state 11, so "SIN 1" fails with
                    // "Error openparen".
                    tokenType = TokenTypes.Func;
                    this.TokenLen = this.Position - this.TokenLen;
                    return tokenType;
                }
                // MOD is a word operator written between operands, as in 7 MOD 3.
                if (this.IsFunc("MOD"))
                {
                    tokenType = TokenTypes.Modu;
                    this.TokenLen = this.Position - this.TokenLen;
                    return tokenType;
                }
                tokenType = TokenTypes.Bad;
                this.TokenLen = 0;
                return tokenType;
            }
            // Single-character operators and parentheses advance Position by one; any other
            // character, such as '%', is Bad and leaves Position on it.
            switch (c)
            {
                case '*':
                    tokenType = TokenTypes.Times;
                    break;

                case '+':
                    tokenType = TokenTypes.Plus;
                    break;

                case '-':
                    tokenType = TokenTypes.Minus;
                    break;

                case '/':
                    tokenType = TokenTypes.Divide;
                    break;

                case '^':
                    tokenType = TokenTypes.Expo;
                    break;

                case '(':
                    tokenType = TokenTypes.OParen;
                    break;

                case ')':
                    tokenType = TokenTypes.CParen;
                    break;

                default:
                    tokenType = TokenTypes.Bad;
                    this.TokenLen = 0;
                    return tokenType;
            }
            this.Position++;
            this.TokenLen = this.Position - this.TokenLen;
            return tokenType;
        }

        /// <summary>
        /// Removes the top record and returns it through Token; Reduce relies on the state machine
        /// having pushed the exact number of records each rule pops.
        /// </summary>
        private void Pop(ref TokenRec Token)
        {
            Token = (TokenRec)this.Stack[this.StackTop];
            this.Stack.RemoveAt(this.StackTop);
        }

        /// <summary>
        /// Stores a fresh copy of Token so that later changes to CurrToken do not alter stacked
        /// records. When StackTop already equals ParserStackSize (16 records), nothing is stored
        /// and TokenError becomes ErrParserStack, which ends the Parse loop.
        /// </summary>
        private void Push(ref TokenRec Token)
        {
            if (this.StackTop == ParserStackSize)
            {
                this.TokenError = ErrParserStack;
            }
            else
            {
                TokenRec rec = new TokenRec();
                rec.State = Token.State;
                rec.Value = Token.Value;
                rec.FuncName = Token.FuncName;
                this.Stack.Add(rec);
            }
        }

        /// <summary>
        /// Pushes the current token under State and reads the next token; inside the Parse loop
        /// this is the only step that moves Position forward.
        /// </summary>
        private void Shift(int State)
        {
            this.CurrToken.State = State;
            this.Push(ref this.CurrToken);
            this.TokenType = this.NextToken();
        }

        /// <summary>
        /// Pops the records of one grammar rule, computes the rule's value into CurrToken, then
        /// pushes CurrToken under the state GotoState picks from the newly exposed record. Binary
        /// rules pop the right operand first, so rec is the right side, and the second pop into
        /// rec3 is the left side; operator and parenthesis records are popped only to discard them.
        /// </summary>
        private void Reduce(int Reduction)
        {
            TokenRec rec = new TokenRec();
            TokenRec rec3 = new TokenRec();
            switch (Reduction)
            {
                case 1:
                    this.Pop(ref rec);
                    this.Pop(ref rec3);
                    this.Pop(ref rec3);
                    this.CurrToken.Value = rec.Value + rec3.Value;
                    break;

                case 2:
                    this.Pop(ref rec);
                    this.Pop(ref rec3);
                    this.Pop(ref rec3);
                    // Left minus right: for 9-4, 4 lands in rec and 9 in rec3, giving 5.
                    this.CurrToken.Value = rec3.Value - rec.Value;
                    break;

                case 4:
                    this.Pop(ref rec);
                    this.Pop(ref rec3);
                    this.Pop(ref rec3);
                    this.CurrToken.Value = rec.Value * rec3.Value;
                    break;

                case 5:
                    this.Pop(ref rec);
                    this.Pop(ref rec3);
                    this.Pop(ref rec3);
                    // Division by zero leaves CurrToken.Value unchanged and records the error;
                    // evaluation goes on, and Parse then fails with "Mathematical error: 'Dividing
                    // by zero' at position: n".
                    if (rec.Value == 0.0)
                    {
                        this.MathError = true;
                        this.ErrorNum = ErrDivByZero;
                        this.Error = "Dividing by zero";
                    }
                    else
                    {
                        this.CurrToken.Value = rec3.Value / rec.Value;
                    }
                    break;

                // MOD rounds both operands before taking the remainder, so 7.6 MOD 3 is 8 % 3 = 2;
                // Math.Round sends halves to the even neighbour, so 2.5 becomes 2. A divisor of
                // exactly 0 sets MathError.
                case 100:
                    this.Pop(ref rec);
                    this.Pop(ref rec3);
                    this.Pop(ref rec3);
                    if (rec.Value == 0.0)
                    {
                        this.MathError = true;
                    }
                    else
                    {
                        this.CurrToken.Value = Math.Round(rec3.Value) % Math.Round(rec.Value);
                    }
                    break;

                case 7:
                    this.Pop(ref rec);
                    this.Pop(ref rec3);
                    this.Pop(ref rec3);
                    // Power is computed as exp(exponent * ln base), so the base must be positive:
                    // 0^2 and (-2)^2 set MathError, while 2^10 gives exp(10 * 0.693...), about
                    // 1024. Results whose logarithm lies beyond plus or minus ExpLimit are also
                    // refused.
                    if (rec3.Value <= 0.0)
                    {
                        this.MathError = true;
                    }
                    else if (((rec.Value * Math.Log(rec3.Value)) < -ExpLimit) || ((rec.Value * Math.Log(rec3.Value)) > ExpLimit))
                    {
                        this.MathError = true;
                    }
                    else
                    {
                        this.CurrToken.Value = Math.Exp(rec.Value * Math.Log(rec3.Value));
                    }
                    break;

                // Unary minus pops the operand and then the '-' record; since it binds tighter
                // than ^, -2^2 becomes (-2)^2 and fails the positive-base check.
                case 9:
                    this.Pop(ref rec);
                    this.Pop(ref rec3);
                    this.CurrToken.Value = -rec.Value;
                    break;

                // Parenthesised expression: pops ')', takes the inner value into CurrToken, then
                // discards '('.
                case 14:
                    this.Pop(ref rec);
                    this.Pop(ref this.CurrToken);
                    this.Pop(ref rec);
                    break;

                // Function call: pops ')', the argument into CurrToken, '(' and last the
                // function-name record, whose FuncName selects the operation below.
                case 16:
                    this.Pop(ref rec);
                    this.Pop(ref this.CurrToken);
                    this.Pop(ref rec);
                    this.Pop(ref rec);
                    if (rec.FuncName == "ABS")
                    {
                        this.CurrToken.Value = Math.Abs(this.CurrToken.Value);
                    }
                    if (rec.FuncName == "ATAN")
                    {
                        this.CurrToken.Value = Math.Atan(this.CurrToken.Value);
                    }
                    if (rec.FuncName == "COS")
                    {
                        this.CurrToken.Value = Math.Cos(this.CurrToken.Value);
                    }
                    if (rec.FuncName == "SIN")
                    {
                        this.CurrToken.Value = Math.Sin(this.CurrToken.Value);
                    }
                    if (rec.FuncName == "EXP")
                    {
                        // EXP sets MathError for arguments outside plus or minus ExpLimit.
                        if ((this.CurrToken.Value < -ExpLimit) || (this.CurrToken.Value > ExpLimit))
                        {
                            this.MathError = true;
                        }
                        else
                        {
                            this.CurrToken.Value = Math.Exp(this.CurrToken.Value);
                        }
                    }
                    if (rec.FuncName == "LN")
                    {
                        // LN needs a positive argument; LN(0) sets MathError.
                        if (this.CurrToken.Value <= 0.0)
                        {
                            this.MathError = true;
                        }
                        else
                        {
                            this.CurrToken.Value = Math.Log(this.CurrToken.Value);
                        }
                    }
                    if (rec.FuncName == "ROUND")
                    {
                        // ROUND and ROUNDUP accept only values within plus or minus 1E9; ROUND
                        // uses Math.Round's half-to-even rule, so ROUND(2.5) is 2, and ROUNDUP
                        // uses Math.Ceiling, so ROUNDUP(-1.5) is -1.
                        if ((this.CurrToken.Value < -1E+09) || (this.CurrToken.Value > 1E+09))
                        {
                            this.MathError = true;
                        }
                        else
                        {
                            this.CurrToken.Value = Math.Round(this.CurrToken.Value);
                        }
                    }
                    if (rec.FuncName == "ROUNDUP")
                    {
                        if ((this.CurrToken.Value < -1E+09) || (this.CurrToken.Value > 1E+09))
                        {
                            this.MathError = true;
                        }
                        else
                        {
                            this.CurrToken.Value = Math.Ceiling(this.CurrToken.Value);
                        }
                    }
                    if (rec.FuncName == "SQRT")
                    {
                        // SQRT rejects negatives, while SQR below squares its argument with no
                        // range check.
                        if (this.CurrToken.Value < 0.0)
                        {
                            this.MathError = true;
                        }
                        else
                        {
                            this.CurrToken.Value = Math.Sqrt(this.CurrToken.Value);
                        }
                    }
                    if (rec.FuncName == "SQR")
                    {
                        this.CurrToken.Value *= this.CurrToken.Value;
                    }
                    // TRUNC goes through Math.Floor, so TRUNC(-2.5) gives -3.
                    if ((rec.FuncName == "TRUNC") || (rec.FuncName == "FLOOR"))
                    {
                        this.CurrToken.Value = Math.Floor(this.CurrToken.Value);
                    }
                    break;

                // Unit rules pop one record and pass its value through unchanged, so only its
                // state changes as it climbs the precedence levels.
                case 3:
                    this.Pop(ref this.CurrToken);
                    break;

                case 6:
                    this.Pop(ref this.CurrToken);
                    break;

                case 8:
                    this.Pop(ref this.CurrToken);
                    break;

                case 10:
                    this.Pop(ref this.CurrToken);
                    break;

                case 12:
                    this.Pop(ref this.CurrToken);
                    break;

                case 15:
                    this.Pop(ref this.CurrToken);
                    break;

                // A rule number without a case throws; Parse's catch turns this into a false
                // result that carries the exception message.
                default:
                    throw new Exception("Invalid reduction");
            }
            // GotoState runs after the pops so that it sees the state that lay under the rule's
            // records.
            this.CurrToken.State = this.GotoState(Reduction);
            this.Push(ref this.CurrToken);
        }

        /// <summary>
        /// Resets the scan state, pushes a state-0 bottom record and runs the shift-reduce loop
        /// until the input is accepted, a '!' is met, or TokenError is set. On success ParseValue
        /// is the value left on top of the stack; on any failure ParseValue is 0, Error holds a
        /// message and the result is false.
        /// </summary>
        public bool Parse()
        {
            try
            {
                // Both ',' and '.' are accepted as the decimal separator by rewriting them to
                // DecimalPointChar; with a ',' culture "1.5+2" becomes "1,5+2". Input itself is
                // changed, so callers see the rewritten text afterwards.
                if ((this.Input.IndexOf(",") > -1) && (this.DecimalPointChar != ','))
                {
                    this.Input = this.Input.Replace(',', this.DecimalPointChar);
                }
                if ((this.Input.IndexOf(".") > -1) && (this.DecimalPointChar != '.'))
                {
                    this.Input = this.Input.Replace('.', this.DecimalPointChar);
                }
                // Clearing the stack, position and flags lets one instance be reused by setting
                // Input again.
                this.Stack.Clear();
                TokenRec rec = new TokenRec();
                this.Position = 0;
                this.TokenError = 0;
                this.MathError = false;
                bool flag = false;
                rec.State = 0;
                rec.Value = 0.0;
                this.Push(ref rec);
                // The first token is read before the loop, so each state decision looks at a
                // lookahead that has not been shifted yet.
                this.TokenType = this.NextToken();
                do
                {
                    // Dispatches on the top record's state: a state shifts the lookahead, reduces
                    // by a rule, accepts, or records a syntax error and rewinds Position to the
                    // token start.
                    switch (((TokenRec)this.Stack[this.StackTop]).State)
                    {
                        // States that expect the start of an operand: the beginning, after '(' or
                        // a function's '(', and after +, -, *, /, ^ or MOD; a minus here is unary.
                        case 0:
                        case 9:
                        case 12:
                        case 13:
                        case 14:
                        case 15:
                        case 0x10:
                        case 20:
                        case 0x28:
                            if (this.TokenType == TokenTypes.Num)
                            {
                                this.Shift(10);
                            }
                            else if (this.TokenType == TokenTypes.Func)
                            {
                                this.Shift(11);
                            }
                            else if (this.TokenType == TokenTypes.Minus)
                            {
                                this.Shift(5);
                            }
                            else if (this.TokenType == TokenTypes.OParen)
                            {
                                this.Shift(9);
                            }
                            else if (this.TokenType == TokenTypes.ERR)
                            {
                                this.MathError = true;
                                flag = true;
                            }
                            else
                            {
                                // Anything else where an operand is expected is a syntax error;
                                // for "2+*3" Position rewinds to the '*' and the message is "Error
                                // in expression at position: 2".
                                this.TokenError = ErrExpression;
                                this.Position -= this.TokenLen;
                            }
                            break;

                        // A complete top-level sum: end of input accepts it, and only + or - may
                        // continue it.
                        case 1:
                            if (this.TokenType == TokenTypes.EOL)
                            {
                                flag = true;
                            }
                            else if (this.TokenType == TokenTypes.Plus)
                            {
                                this.Shift(12);
                            }
                            else if (this.TokenType == TokenTypes.Minus)
                            {
                                this.Shift(13);
                            }
                            else
                            {
                                // For "2 3" the second number arrives here, giving "Error in
                                // operator at position: 2".
                                this.TokenError = ErrOperator;
                                this.Position -= this.TokenLen;
                            }
                            break;

                        // A product so far: * or / extend it, and any other lookahead reduces it
                        // to a sum by rule 3.
                        case 2:
                            if (this.TokenType == TokenTypes.Times)
                            {
                                this.Shift(14);
                            }
                            else if (this.TokenType == TokenTypes.Divide)
                            {
                                this.Shift(15);
                            }
                            else
                            {
                                this.Reduce(3);
                            }
                            break;

                        // A MOD-level value: MOD shifts to state 40, otherwise rule 6 makes it a
                        // product operand.
                        case 3:
                            if (this.TokenType == TokenTypes.Modu)
                            {
                                this.Shift(40);
                            }
                            else
                            {
                                this.Reduce(6);
                            }
                            break;

                        // After a power base: ^ shifts to state 16, otherwise rule 8 lifts it to
                        // the MOD level.
                        case 4:
                            if (this.TokenType == TokenTypes.Expo)
                            {
                                this.Shift(0x10);
                            }
                            else
                            {
                                this.Reduce(8);
                            }
                            break;

                        // After a unary minus a second minus is not accepted, so "--3" fails with
                        // "Error in expression".
                        case 5:
                            if (this.TokenType == TokenTypes.Num)
                            {
                                this.Shift(10);
                            }
                            else if (this.TokenType == TokenTypes.Func)
                            {
                                this.Shift(11);
                            }
                            else if (this.TokenType == TokenTypes.OParen)
                            {
                                this.Shift(9);
                            }
                            else
                            {
                                this.TokenError = ErrExpression;
                                this.Position -= this.TokenLen;
                            }
                            break;

                        case 6:
                            this.Reduce(10);
                            break;

                        case 7:
                            this.Reduce(13);
                            break;

                        case 8:
                            this.Reduce(12);
                            break;

                        // A shifted number reduces at once by rule 15; its Value was set by
                        // NextToken.
                        case 10:
                            this.Reduce(15);
                            break;

                        // A function name must be followed directly by '('.
                        case 11:
                            if (this.TokenType == TokenTypes.OParen)
                            {
                                this.Shift(20);
                            }
                            else
                            {
                                this.TokenError = ErrOpenParen;
                                this.Position -= this.TokenLen;
                            }
                            break;

                        case 0x11:
                            this.Reduce(9);
                            break;

                        case 0x12:
                            throw new Exception("Bad token state");

                        // Inside parentheses: + and - continue the sum, and ')' shifts to state 27
                        // for rule 14; end of input or any other token gives ErrOpCloseParen.
                        case 0x13:
                            if (this.TokenType == TokenTypes.Plus)
                            {
                                this.Shift(12);
                            }
                            else if (this.TokenType == TokenTypes.Minus)
                            {
                                this.Shift(13);
                            }
                            else if (this.TokenType == TokenTypes.CParen)
                            {
                                this.Shift(0x1b);
                            }
                            else
                            {
                                this.TokenError = ErrOpCloseParen;
                                this.Position -= this.TokenLen;
                            }
                            break;

                        // Right operand of + (state 21) or - (state 22): * and / are shifted first
                        // so they bind tighter, as in 2+3*4 = 14; otherwise rule 1 or 2 combines
                        // the sum.
                        case 0x15:
                            if (this.TokenType == TokenTypes.Times)
                            {
                                this.Shift(14);
                            }
                            else if (this.TokenType == TokenTypes.Divide)
                            {
                                this.Shift(15);
                            }
                            else
                            {
                                this.Reduce(1);
                            }
                            break;

                        case 0x16:
                            if (this.TokenType == TokenTypes.Times)
                            {
                                this.Shift(14);
                            }
                            else if (this.TokenType == TokenTypes.Divide)
                            {
                                this.Shift(15);
                            }
                            else
                            {
                                this.Reduce(2);
                            }
                            break;

                        // States 23, 24 and 25 finish *, / and ^ by rules 4, 5 and 7.
                        case 0x17:
                            this.Reduce(4);
                            break;

                        case 0x18:
                            this.Reduce(5);
                            break;

                        case 0x19:
                            this.Reduce(7);
                            break;

                        case 0x1a:
                            this.Reduce(11);
                            break;

                        case 0x1b:
                            this.Reduce(14);
                            break;

                        // Inside a function's parentheses, matching state 19; ')' leads to state
                        // 29, which applies the function by rule 16.
                        case 0x1c:
                            if (this.TokenType == TokenTypes.Plus)
                            {
                                this.Shift(12);
                            }
                            else if (this.TokenType == TokenTypes.Minus)
                            {
                                this.Shift(13);
                            }
                            else if (this.TokenType == TokenTypes.CParen)
                            {
                                this.Shift(0x1d);
                            }
                            else
                            {
                                this.TokenError = ErrOpCloseParen;
                                this.Position -= this.TokenLen;
                            }
                            break;

                        case 0x1d:
                            this.Reduce(0x10);
                            break;

                        // State 80 finishes a MOD by rule 100.
                        case 80:
                            this.Reduce(100);
                            break;
                    }
                }
                while (!(flag || (this.TokenError != 0)));
                // A math error only surfaces here, after the whole input has been read, whereas a
                // syntax error stops the loop early.
                if (this.MathError || (this.TokenError != 0))
                {
                    if (this.TokenError == ErrBadRange)
                    {
                        this.Position -= this.TokenLen;
                    }
                    this.ParseValue = 0.0;
                    this.processError();
                    return false;
                }
                // On acceptance the top record is the state-1 sum, which holds the value of the
                // whole expression.
                this.ParseValue = ((TokenRec)this.Stack[this.StackTop]).Value;
                return true;
            }
            catch (Exception exception)
            {
                // This path skips processError, so the message carries the input and the exception
                // text but no position.
                this.ParseValue = 0.0;
                this.Error = "Chyba výpoču výrazu: '" + this.Input + "' : '" + exception.Message + "'";
                return false;
            }
        }

        /// <summary>
        /// Evaluates one expression with a fresh Parser and returns its value, or throws an
        /// Exception whose message is the parser's Error text; "(1+2)*3" returns 9.
        /// </summary>
        public static double ParseString(string input)
        {
            Parser parser = new Parser();
            parser.Input = input;
            if (parser.Parse())
            {
                return parser.ParseValue;
            }
            throw new Exception(parser.Error);
        }

        /// <summary>
        /// Splits source at the first &lt;, &gt; or = into left text, operator and right text, and
        /// takes a second operator character when one follows directly, so "2*3&gt;=5" gives "2*3",
        /// "&gt;=" and "5" and returns true. source must contain one of those characters, or
        /// Substring receives -1 and throws.
        /// </summary>
        public static bool ParseCondition(string source)
        {
            int index = source.IndexOfAny(new char[] { '<', '>', '=' });
            string left = source.Substring(0, index);
            string op = source.Substring(index, 1);
            string right = source.Substring(index + 1);
            index = right.IndexOfAny(new char[] { '<', '>', '=' });
            if (index == 0)
            {
                op = op + right.Substring(0, 1);
                right = right.Substring(1);
            }
            // A left side that starts with a double quote after leading spaces is compared as raw
            // text with String.CompareTo, with quotes and surrounding spaces included, so both
            // sides must be written alike; for "a"="a" the result is true. An operator not listed
            // here falls through to the numeric comparison.
            if (left.TrimStart(" ".ToCharArray()).StartsWith("\""))
            {
                switch (op)
                {
                    case "<":
                        return left.CompareTo(right) < 0;

                    case "<=":
                    case "=<":
                        return left.CompareTo(right) <= 0;

                    case "<>":
                    case "!=":
                        return left.CompareTo(right) != 0;

                    case ">":
                        return left.CompareTo(right) > 0;

                    case ">=":
                    case "=>":
                        return left.CompareTo(right) >= 0;

                    case "=":
                    case "==":
                        return left.CompareTo(right) == 0;
                }
            }
            // Otherwise both sides are evaluated as expressions; ParseString throws if either one
            // is invalid, and an unrecognised operator leaves the result false.
            double leftValue = ParseString(left);
            double rightValue = ParseString(right);
            bool result = false;
            switch (op)
            {
                case "<":
                    result = leftValue < rightValue;
                    break;

                case "<=":
                case "=<":
                    result = leftValue <= rightValue;
                    break;

                case "<>":
                case "!=":
                    result = leftValue != rightValue;
                    break;

                case ">":
                    result = leftValue > rightValue;
                    break;

                case ">=":
                case "=>":
                    result = leftValue >= rightValue;
                    break;

                case "=":
                case "==":
                    result = leftValue == rightValue;
                    break;
            }
            return result;
        }

        /// <summary>
        /// Stack entry: the parser State, the numeric Value for operands and results, and FuncName
        /// for function-name tokens.
        /// </summary>
        private class TokenRec
        {
            public int State;
            public double Value;
            public string FuncName;
        }

        /// <summary>
        /// Token classes returned by NextToken: Modu is the MOD word, ERR the '!' character, Bad
        /// anything unrecognised, and EOL the end of input.
        /// </summary>
        private enum TokenTypes : int
        {
            Plus = 0,
            Minus = 1,
            Times = 2,
            Divide = 3,
            Expo = 4,
            OParen = 5,
            CParen = 6,
            Num = 7,
            Func = 8,
            EOL = 9,
            Bad = 10,
            ERR = 11,
            Modu = 12
        }
    }
}
