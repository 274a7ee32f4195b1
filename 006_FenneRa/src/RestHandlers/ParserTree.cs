using System;
using System.Collections.Generic;
using System.Linq;

namespace ParserTree
{
    /// <summary>
    /// A small backtracking parser for the search parameters: nodes consume characters of the input (or, under a
    /// ReverseNode, from its end) and record what they recognised in a dictionary of values.
    /// </summary>
    public class Tree
    {
        private readonly Node[] alternatives;

        /// <summary>The first alternative that parses the whole input wins.</summary>
        public Tree(params Node[] alternatives)
        {
            this.alternatives = alternatives;
        }

        /// <summary>Parses the input into the values; returns the input without what the reverse nodes consumed from its end.</summary>
        public string Parse(string input, Dictionary<string, object> values)
        {
            foreach (Node node in alternatives)
            {
                var state = new ParseState(input, new Dictionary<string, object>(values));
                if (node.Parse(state))
                {
                    foreach (var pair in state.Values)
                        values[pair.Key] = pair.Value;
                    return input.Substring(0, state.End);
                }
            }
            throw new ArgumentException("The parameter '" + input + "' cannot be parsed.");
        }

        public Dictionary<string, object> Parse(string input)
        {
            var values = new Dictionary<string, object>();
            Parse(input, values);
            return values;
        }
    }

    /// <summary>The input, the position from the start, the end (moved by reverse nodes) and the values found.</summary>
    public class ParseState
    {
        public ParseState(string input, Dictionary<string, object> values)
        {
            Input = input;
            End = input.Length;
            Values = values;
        }

        public string Input;
        public int Position;
        public int End;
        public Dictionary<string, object> Values;

        public bool AtEnd { get { return Position >= End; } }
        public char Current { get { return Input[Position]; } }

        public ParseState Copy() { return new ParseState(Input, new Dictionary<string, object>(Values)) { Position = Position, End = End }; }

        public void Take(ParseState other)
        {
            Position = other.Position;
            End = other.End;
            Values = other.Values;
        }
    }

    public abstract class Node
    {
        public abstract bool Parse(ParseState state);

        /// <summary>Parses the first of the nodes that succeeds (none given: success).</summary>
        protected static bool ParseAny(Node[] nodes, ParseState state)
        {
            if (nodes == null || nodes.Length == 0)
                return true;
            foreach (Node node in nodes)
            {
                ParseState attempt = state.Copy();
                if (node.Parse(attempt))
                {
                    state.Take(attempt);
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>The end of the input.</summary>
    public class Leaf : Node
    {
        public override bool Parse(ParseState state) { return state.AtEnd; }
    }

    /// <summary>
    /// Every node in turn. A literal that is not there is skipped: in a sequence it marks an optional part
    /// (the "f" and data function after a property search's ID).
    /// </summary>
    public class SequentialNode : Node
    {
        private readonly Node[] nodes;
        public SequentialNode(params Node[] nodes) { this.nodes = nodes; }

        public override bool Parse(ParseState state)
        {
            foreach (Node node in nodes)
            {
                ParseState attempt = state.Copy();
                if (node.Parse(attempt))
                    state.Take(attempt);
                else if (!(node is CharNode))
                    return false;
            }
            return true;
        }
    }

    /// <summary>The first node that succeeds.</summary>
    public class MatchNode : Node
    {
        private readonly Node[] nodes;
        public MatchNode(params Node[] nodes) { this.nodes = nodes; }

        public override bool Parse(ParseState state) { return ParseAny(nodes, state); }
    }

    /// <summary>Parses its node from the end of the input backwards; what it consumes is cut from the end.</summary>
    public class ReverseNode : Node
    {
        private readonly Node node;
        public ReverseNode(Node node) { this.node = node; }

        public override bool Parse(ParseState state)
        {
            string reversed = new string(state.Input.Substring(state.Position, state.End - state.Position).Reverse().ToArray());
            var inner = new ParseState(reversed, state.Values);
            if (!node.Parse(inner))
                return false;
            state.End -= inner.Position;
            state.Values = inner.Values;
            return true;
        }
    }

    /// <summary>A literal (a character or a word); records a value when given one, then parses the first of the next nodes that succeeds.</summary>
    public class CharNode : Node
    {
        private readonly string literal;
        private readonly string key;
        private readonly object value;
        private readonly Node[] next;

        public CharNode(char literal, params Node[] next) : this(literal.ToString(), null, null, next) { }
        public CharNode(string literal, params Node[] next) : this(literal, null, null, next) { }
        public CharNode(char literal, string key, object value, params Node[] next) : this(literal.ToString(), key, value, next) { }

        public CharNode(string literal, string key, object value, params Node[] next)
        {
            this.literal = literal;
            this.key = key;
            this.value = value;
            this.next = next;
        }

        public override bool Parse(ParseState state)
        {
            if (state.End - state.Position < literal.Length || string.CompareOrdinal(state.Input, state.Position, literal, 0, literal.Length) != 0)
                return false;
            state.Position += literal.Length;
            if (key != null)
                state.Values[key] = value;
            return ParseAny(next, state);
        }
    }

    /// <summary>Consumes nothing and records a value.</summary>
    public class ValueNode : Node
    {
        private readonly string key;
        private readonly object value;
        public ValueNode(string key, object value) { this.key = key; this.value = value; }

        public override bool Parse(ParseState state)
        {
            state.Values[key] = value;
            return true;
        }
    }

    /// <summary>Its node as many times as it succeeds; with a key, the count is recorded.</summary>
    public class WhileNode : Node
    {
        private readonly string key;
        private readonly Node node;
        public WhileNode(Node node) : this(null, node) { }
        public WhileNode(string key, Node node) { this.key = key; this.node = node; }

        public override bool Parse(ParseState state)
        {
            int count = 0;
            while (!state.AtEnd)
            {
                ParseState attempt = state.Copy();
                if (!node.Parse(attempt) || attempt.Position == state.Position)
                    break;
                state.Take(attempt);
                count++;
            }
            if (key != null)
                state.Values[key] = count;
            return true;
        }
    }

    /// <summary>A character looked up in a dictionary; the entry's value is recorded. Optional ones may be absent.</summary>
    public class DictionaryNode : Node
    {
        private readonly Dictionary<char, object> dictionary;
        private readonly string key;
        private readonly bool optional;
        private readonly bool ignoreCase;
        private readonly Node[] next;

        public DictionaryNode(Dictionary<char, object> dictionary, string key, params Node[] next) : this(dictionary, key, false, false, next) { }
        public DictionaryNode(Dictionary<char, object> dictionary, string key, bool optional, params Node[] next) : this(dictionary, key, optional, false, next) { }

        public DictionaryNode(Dictionary<char, object> dictionary, string key, bool optional, bool ignoreCase, params Node[] next)
        {
            this.dictionary = dictionary;
            this.key = key;
            this.optional = optional;
            this.ignoreCase = ignoreCase;
            this.next = next;
        }

        public override bool Parse(ParseState state)
        {
            object found;
            if (!state.AtEnd && (dictionary.TryGetValue(state.Current, out found) || (ignoreCase && dictionary.TryGetValue(char.ToLowerInvariant(state.Current), out found))))
            {
                state.Position++;
                state.Values[key] = found;
                return ParseAny(next, state);
            }
            return optional && ParseAny(next, state);
        }
    }

    /// <summary>A decimal number (with an optional minus sign).</summary>
    public class IntegerNode : Node
    {
        private readonly string key;
        public IntegerNode(string key) { this.key = key; }

        public override bool Parse(ParseState state)
        {
            int start = state.Position;
            if (!state.AtEnd && state.Current == '-')
                state.Position++;
            while (!state.AtEnd && char.IsDigit(state.Current))
                state.Position++;
            int number;
            if (!int.TryParse(state.Input.Substring(start, state.Position - start), out number))
                return false;
            state.Values[key] = number;
            return true;
        }
    }

    /// <summary>Builds a text value: with a text it starts it, with a count it appends that many characters.</summary>
    public class StringBuilderNode : Node
    {
        private readonly string key;
        private readonly string initial;
        private readonly int count;
        public StringBuilderNode(string key, string initial) { this.key = key; this.initial = initial; }
        public StringBuilderNode(string key, int count) { this.key = key; this.count = count; }

        public override bool Parse(ParseState state)
        {
            if (initial != null)
            {
                state.Values[key] = initial;
                return true;
            }
            if (state.End - state.Position < count)
                return false;
            object current;
            state.Values.TryGetValue(key, out current);
            state.Values[key] = (current as string ?? "") + state.Input.Substring(state.Position, count);
            state.Position += count;
            return true;
        }
    }
}
