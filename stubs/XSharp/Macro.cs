// Stand-in for the X# runtime's macro compiler: Evaluate(string) parses codeblock texts such as
// "{|Server| NAME+Server:CITY}" into closures (a plain recursive-descent parser, no code generation).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace XSharp.RT
{
    public static partial class Functions
    {
        /// <summary>Compiles and evaluates a macro; a codeblock text "{|a| expr}" yields a CODEBLOCK usual.</summary>
        public static __Usual Evaluate(string cMacro) => new MacroParser(cMacro).Compile()(new __Usual[0]);
    }

    internal sealed class MacroBlock : Codeblock
    {
        private readonly Func<__Usual[], __Usual> _body;
        private readonly string _source;

        public MacroBlock(int pCount, Func<__Usual[], __Usual> body, string source) : base(pCount) { _body = body; _source = source; }
        public override __Usual Eval(params __Usual[] args) => _body(args ?? new __Usual[0]);
        public override string ToString() => _source;
    }

    internal sealed class MacroParser
    {
        private delegate __Usual Node(__Usual[] args);

        private readonly string _s;
        private int _pos;
        private List<string> _params = new List<string>();

        public MacroParser(string s) { _s = s ?? ""; }

        private Error Fail(string msg) => new Error("Macro error: " + msg + " at position " + (_pos + 1) + " in \"" + _s + "\"") { GenCode = 33, FuncSym = "EVALUATE" };

        public Func<__Usual[], __Usual> Compile()
        {
            Node n = List();
            SkipWs();
            if (_pos < _s.Length) throw Fail("unexpected '" + _s[_pos] + "'");
            return a => n(a);
        }

        // ---- lexical helpers ----
        private void SkipWs() { while (_pos < _s.Length && char.IsWhiteSpace(_s[_pos])) _pos++; }

        private bool Peek(string tok)
        {
            SkipWs();
            return string.Compare(_s, _pos, tok, 0, tok.Length, StringComparison.OrdinalIgnoreCase) == 0;
        }

        private bool Accept(string tok)
        {
            if (!Peek(tok)) return false;
            _pos += tok.Length;
            return true;
        }

        private void Expect(string tok) { if (!Accept(tok)) throw Fail("'" + tok + "' expected"); }

        private string Ident()
        {
            SkipWs();
            int start = _pos;
            while (_pos < _s.Length && (char.IsLetterOrDigit(_s[_pos]) || _s[_pos] == '_')) _pos++;
            if (start == _pos || char.IsDigit(_s[start])) throw Fail("identifier expected");
            return _s.Substring(start, _pos - start);
        }

        // ---- grammar: list > or > and > not > comparison > additive > multiplicative > unary > postfix > primary ----
        private Node List()
        {
            var items = new List<Node> { Or() };
            while (Accept(",")) items.Add(Or());
            if (items.Count == 1) return items[0];
            return a => { __Usual r = default; foreach (var n in items) r = n(a); return r; };
        }

        private Node Or()
        {
            Node l = And();
            while (Accept(".OR."))
            {
                Node x = l, r = And();
                l = a => (bool)x(a) || (bool)r(a);
            }
            return l;
        }

        private Node And()
        {
            Node l = Not();
            while (Accept(".AND."))
            {
                Node x = l, r = Not();
                l = a => (bool)x(a) && (bool)r(a);
            }
            return l;
        }

        private Node Not()
        {
            if (Accept(".NOT.") || Accept("!"))
            {
                Node n = Not();
                return a => !n(a);
            }
            return Comparison();
        }

        /// <summary>
        /// The substring operator $ is not among these operators, though the X# macro compiler
        /// accepts it. So a text such as "'a' $ cName" stops here and fails in Compile with an
        /// "unexpected '$'" error.
        /// </summary>
        private static readonly string[] CompareOps = { "==", "!=", "<>", "<=", ">=", "=", "#", "<", ">" };

        private Node Comparison()
        {
            Node l = Additive();
            for (string op; (op = CompareOps.FirstOrDefault(Accept)) != null;)
            {
                Node x = l, r = Additive();
                switch (op)
                {
                    case "==": l = a => x(a) == r(a); break;
                    case "=": l = a => __Usual.__InexactEquals(x(a), r(a)); break;
                    case "<": l = a => x(a) < r(a); break;
                    case ">": l = a => x(a) > r(a); break;
                    case "<=": l = a => x(a) <= r(a); break;
                    case ">=": l = a => x(a) >= r(a); break;
                    default: l = a => __Usual.__InexactNotEquals(x(a), r(a)); break;
                }
            }
            return l;
        }

        private Node Additive()
        {
            Node l = Multiplicative();
            while (true)
            {
                Node x = l;
                if (Accept("+")) { Node r = Multiplicative(); l = a => x(a) + r(a); }
                else if (Accept("-")) { Node r = Multiplicative(); l = a => x(a) - r(a); }
                else return l;
            }
        }

        /// <summary>
        /// The X# exponent operators ** and ^ are not parsed. For "2**3" the second '*' reaches
        /// Primary and gives an "identifier expected" error.
        /// </summary>
        private Node Multiplicative()
        {
            Node l = Unary();
            while (true)
            {
                Node x = l;
                if (Accept("*")) { Node r = Unary(); l = a => x(a) * r(a); }
                else if (Accept("/")) { Node r = Unary(); l = a => x(a) / r(a); }
                else if (Accept("%")) { Node r = Unary(); l = a => x(a) % r(a); }
                else return l;
            }
        }

        private Node Unary()
        {
            if (Accept("-")) { Node n = Unary(); return a => -n(a); }
            if (Accept("+")) return Unary();
            return Postfix();
        }

        private Node Postfix()
        {
            Node n = Primary();
            while (true)
            {
                Node o = n;
                // A ':' always starts a member access here, so the X# assignment operator := is
                // not supported. The '=' after the colon fails in Ident.
                if (Accept(":"))
                {
                    string name = Ident();
                    if (Accept("("))
                    {
                        Node[] args = Args(")");
                        n = a => Functions.Send(o(a), name, args.Select(x => x(a)).ToArray());
                    }
                    else n = a => Functions.IVarGet(o(a), name);
                }
                else if (Accept("["))
                {
                    Node[] idx = Args("]");   // macro indices are 1-based
                    n = a => { __Usual v = o(a); foreach (var i in idx) v = v[(int)i(a) - 1]; return v; };
                }
                else return n;
            }
        }

        private Node[] Args(string close)
        {
            var list = new List<Node>();
            if (Accept(close)) return list.ToArray();
            do list.Add(Peek(",") || Peek(close) ? (a => __Usual._NIL) : Or()); while (Accept(","));
            Expect(close);
            return list.ToArray();
        }

        private Node Primary()
        {
            SkipWs();
            if (_pos >= _s.Length) throw Fail("unexpected end");
            char c = _s[_pos];
            int start = _pos;
            if (Accept("(")) { Node n = List(); Expect(")"); return n; }
            if (Accept("{")) return Accept("|") ? Block(start) : ArrayLiteral();
            if (c == '"' || c == '\'')
            {
                int end = _s.IndexOf(c, _pos + 1);
                if (end < 0) throw Fail("unterminated string");
                __Usual str = _s.Substring(_pos + 1, end - _pos - 1);
                _pos = end + 1;
                return a => str;
            }
            if (char.IsDigit(c) || (c == '.' && _pos + 1 < _s.Length && char.IsDigit(_s[_pos + 1]))) return Number();
            if (Accept(".T.") || Accept(".Y.")) return a => true;
            if (Accept(".F.") || Accept(".N.")) return a => false;
            if (Accept("#")) { __Usual sym = new __Symbol(Ident()); return a => sym; }
            string name = Ident();
            if (string.Equals(name, "NIL", StringComparison.OrdinalIgnoreCase)) return a => __Usual._NIL;
            if (Accept("(")) return Call(name, Args(")"));
            int iParam = _params.FindIndex(p => string.Equals(p, name, StringComparison.OrdinalIgnoreCase));
            if (iParam >= 0) return a => iParam < a.Length ? a[iParam] : __Usual._NIL;
            // A name that is not NIL, a call or a block parameter is read only as a field of the
            // current work area, at evaluation time. Memory variables, which X# macros can also
            // reach, are never looked up.
            return a => Functions.__FieldGetCurrentArea(name, out var v) ? v
                : throw new Error("Variable does not exist: " + name.ToUpperInvariant()) { GenCode = 18, FuncSym = name };
        }

        private Node Number()
        {
            int start = _pos;
            while (_pos < _s.Length && char.IsDigit(_s[_pos])) _pos++;
            if (_pos + 1 < _s.Length && _s[_pos] == '.' && char.IsDigit(_s[_pos + 1]))
            {
                _pos++;
                int decStart = _pos;
                while (_pos < _s.Length && char.IsDigit(_s[_pos])) _pos++;
                __Usual f = new __Float(double.Parse(_s.Substring(start, _pos - start), CultureInfo.InvariantCulture), -1, _pos - decStart);
                return a => f;
            }
            __Usual l = long.Parse(_s.Substring(start, _pos - start), CultureInfo.InvariantCulture);
            return a => l;
        }

        private Node Block(int start)
        {
            var outer = _params;
            _params = new List<string>();
            if (!Accept("|")) { do _params.Add(Ident()); while (Accept(",")); Expect("|"); }
            Node body = List();
            Expect("}");
            int pCount = _params.Count;
            _params = outer;
            string source = _s.Substring(start, _pos - start);
            return a => new MacroBlock(pCount, x => body(x), source);
        }

        private Node ArrayLiteral()
        {
            Node[] items = Args("}");
            return a => new __Array(items.Select(x => x(a)).ToArray());
        }

        private static readonly MethodInfo[] AllFunctions = typeof(Functions).GetMethods(BindingFlags.Public | BindingFlags.Static)
            .Concat(typeof(Core.Functions).GetMethods(BindingFlags.Public | BindingFlags.Static)).ToArray();

        private Node Call(string name, Node[] args)
        {
            // Only public static methods of the two Functions classes are candidates. User-defined
            // functions, which the X# macro compiler can call, are therefore unknown here and fail
            // while the text is parsed, not when the block runs.
            var candidates = AllFunctions.Where(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (candidates.Length == 0) throw Fail("unknown function " + name.ToUpperInvariant() + "()");
            return a => Functions.Invoke(candidates, null, args.Select(x => x(a)).ToArray(), name);
        }
    }
}
