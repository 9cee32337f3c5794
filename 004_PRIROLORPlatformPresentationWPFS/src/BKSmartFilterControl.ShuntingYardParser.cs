/*
 * Filters a list of strings with a boolean text expression such as `net and not "old file"`. Terms
 * match entries that contain them, case-insensitively. The expression is tokenized and turned into
 * postfix order with the shunting-yard algorithm, using a stack of Operators and an output stack.
 * The postfix queue is then evaluated on a stack of string lists. Each term is only text until an
 * operator searches m_SourceList with it. Malformed input throws with a message taken from the
 * LocalizationService.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    internal class ShuntingYardParser
    {
        List<string> m_SourceList;
        LocalizationService m_LocalizationService;
        public ShuntingYardParser(IList<string> sourceList, LocalizationService localizationService)
        {
            // The list is copied, so the filter runs on a snapshot of the items taken when the
            // parser is built.
            m_SourceList = new List<string>(sourceList);
            m_LocalizationService = localizationService;
        }

        /// <summary>
        /// And and Or share level 2 and are left-associative, so `a or b and c` groups as `(a or b)
        /// and c`. Not, at level 3, binds tighter than both. The parentheses have no entries, so
        /// the lookups below must not be given them.
        /// </summary>
        Dictionary<Operators, PrecedensAssociativity> m_PrecedenseDict = new Dictionary<Operators, PrecedensAssociativity>()
        {
            {Operators.And, new PrecedensAssociativity(2, PrecedensAssociativity.Asso.Left, PrecedensAssociativity.OperatorTypes.Binary)},
            {Operators.Or, new PrecedensAssociativity(2, PrecedensAssociativity.Asso.Left, PrecedensAssociativity.OperatorTypes.Binary)},
            {Operators.Not,  new PrecedensAssociativity(3, PrecedensAssociativity.Asso.Right, PrecedensAssociativity.OperatorTypes.Unary)}
        };

        public List<string> Execute(string expression)
        {
            // An empty expression or a lone `*` yields a copy of the whole source list.
            if (string.IsNullOrEmpty(expression) || "*".Equals(expression.Trim()))
                return m_SourceList.ToList();

            var inputList = GetInputList(expression);

            var output = new Stack<object>();
            var stack = new Stack<Operators>();

            foreach (var token in inputList)
            {
                if (token == "(")
                {
                    stack.Push(Operators.LeftParenthes);
                }
                else if (token == ")")
                {
                    // Moves operators to the output until the matching `(`, which is then popped
                    // and discarded. Running out of stack first means there is no `(`.
                    bool found = false;
                    while (stack.Count > 0)
                    {
                        Operators op = stack.Peek();
                        if (op == Operators.LeftParenthes)
                        {
                            found = true;
                            break;
                        }
                        output.Push(stack.Pop());
                    }
                    if (!found)
                        throw new Exception(m_LocalizationService[LocalizationService.TextEnums.MissingLeftParenthes]);

                    stack.Pop();
                }
                else if (IsOperator(token))
                {
                    var tokenOp = TypecastOperator(token);

                    while (stack.Count > 0)
                    {
                        Operators stackOp = stack.Peek();
                        // A `(` on the stack stops operators from being moved across it, which
                        // keeps grouping intact.
                        if (stackOp == Operators.LeftParenthes || stackOp == Operators.RightParenthes)
                        {
                            break;
                        }

                        // This pops stacked operators of higher precedence, or of equal precedence
                        // when the incoming one is left-associative. For `a and not b`, Not meets
                        // And: Precedence(Not, And) is 1, so And stays and Not is pushed above it,
                        // giving the postfix `a b Not And`.
                        if ((Association(tokenOp) == PrecedensAssociativity.Asso.Left && Precedence(tokenOp, stackOp) <= 0)
                            || (Association(tokenOp) == PrecedensAssociativity.Asso.Right && Precedence(tokenOp, stackOp) < 0))
                        {
                            output.Push(stack.Pop());
                        }
                        else
                        {
                            break;
                        }
                    }
                    stack.Push(tokenOp);
                }
                else
                {
                    output.Push(token);
                }
            }

            // An unmatched `(` still on the stack lands in the output here and is caught during
            // evaluation as MissingRightParenthes.
            while (stack.Count > 0)
                output.Push(stack.Pop());


            // Enumerating a Stack yields the top first, so reversing restores insertion order,
            // which is the postfix order.
            var q = new Queue<object>(output.Reverse());

            var resultStack = new Stack<List<string>>();

            // A lone term is searched directly. In the other branch, a term becomes a one-element
            // list of raw text and is only searched when an operator uses it.
            if (q.Count == 1)
            {
                var item = q.Dequeue().ToString();
                resultStack.Push(GetFromSourceList(new List<string>() { item }));
            }
            else
            {
                while (q.Count > 0)
                {
                    var item = q.Dequeue();
                    var itemType = item.GetType();
                    if (itemType == typeof(List<string>))
                    {
                        resultStack.Push((List<string>)item);
                    }
                    else if (itemType == typeof(string))
                    {
                        resultStack.Push(new List<string>().Concat(new List<string>() { item as string }).ToList());
                    }
                    else if (itemType == typeof(Operators) && Operators.LeftParenthes.Equals(item))
                    {
                        throw new ArgumentException(m_LocalizationService[LocalizationService.TextEnums.MissingRightParenthes]);
                    }
                    else if (itemType == typeof(Operators) && GetOperatorType((Operators)item) == PrecedensAssociativity.OperatorTypes.Unary)
                    {
                        // Not takes only the top list. For `not b`, the top list is ["b"], so the
                        // result is every entry that does not contain "b".
                        resultStack.Push(EvaluateUnary((Operators)item, resultStack.Pop()));
                    }
                    else if (itemType == typeof(Operators))
                    {
                        // The right operand is on top, so it is popped first. For `a and` there is
                        // only one list, so an operator has nothing to pair with.
                        var result2 = resultStack.Pop();
                        if (resultStack.Count == 0)
                            throw new ArgumentException(m_LocalizationService[LocalizationService.TextEnums.OperatorTooMuch]);

                        var result1 = resultStack.Pop();
                        resultStack.Push(Evaluate(result1, (Operators)item, result2));
                    }
                }
            }
            // Two operands with no operator between them, as in `a b`, leave two lists here.
            if (resultStack.Count > 1)
                throw new ArgumentException(m_LocalizationService[LocalizationService.TextEnums.MissingOperator]);

            return resultStack.Peek();
        }
        private List<string> GetInputList(string expression)
        {
            var trimmed = expression.Trim();
            // Matches a double-quoted run, a word, or a parenthesis. Other characters are skipped.
            // Quotes are stripped, so a quoted `"and"` is still treated as the operator and. Empty
            // matches are dropped afterwards.
            var match = Regex.Match(trimmed, @"(""(\w+||\s+)*""|\w+|\(|\))");
            List<string> items = new List<string>();
            while (match.Success)
            {
                items.Add(match.Value.Replace("\"", ""));
                match = match.NextMatch();
            }
            items = items.Where(s => !string.IsNullOrEmpty(s)).ToList();
            return items;
        }

        /// <summary>
        /// Returns every entry containing any of the given texts, ignoring case. An entry matching
        /// two texts appears twice. When given an earlier result, the entries themselves serve as
        /// search texts, so an entry that contains another kept entry is also returned.
        /// </summary>
        private List<string> GetFromSourceList(List<string> list)
        {
            var result = new List<string>();
            foreach (var item in list)
            {
                foreach (var entry in m_SourceList)
                {
                    if (entry.IndexOf(item, 0, StringComparison.InvariantCultureIgnoreCase) >= 0)
                        result.Add(entry);
                }
            }
            return result;
        }

        /// <summary>
        /// Collects the entries containing none of the texts, then removes duplicates; with
        /// several texts an entry is kept only if it misses all of them.
        /// </summary>
        private List<string> GetNotInFromSourceList(List<string> list)
        {
            var result = new List<string>();
            foreach (var entry in m_SourceList)
            {
                if (list.All(item => entry.IndexOf(item, 0, StringComparison.InvariantCultureIgnoreCase) < 0))
                    result.Add(entry);
            }
            result = result.Distinct().ToList();
            return result;
        }

        private List<string> EvaluateUnary(Operators opr, List<string> resultInput)
        {
            var result = new List<string>();

            switch (opr)
            {
                case Operators.Not:
                    result.AddRange(GetNotInFromSourceList(resultInput));
                    break;
            }
            return result;
        }

        /// <summary>
        /// Both operands are first searched in the source list. Intersect and Union then return
        /// distinct entries in first-seen order. For `a or b`, that gives entries with "a",
        /// followed by entries with "b" that were not already listed.
        /// </summary>
        private List<string> Evaluate(List<string> result1, Operators opr, List<string> result2)
        {
            var s1 = GetFromSourceList(result1);

            var result = new List<string>();

            switch (opr)
            {
                case Operators.And:
                    var s2 = GetFromSourceList(result2);
                    result.AddRange(s1.Intersect(s2));
                    break;
                case Operators.Or:
                    var s3 = GetFromSourceList(result2);
                    result.AddRange(s1.Union(s3));
                    break;
            }
            return result;
        }

        private bool IsOperator(string opr)
        {
            var result = false;
            // Operator words are recognised in any letter case, so `AND` and `Not` are operators
            // too.
            opr = opr.ToLower();
            switch (opr)
            {
                case "or":
                case "and":
                case "not":
                    result = true;
                    break;
            }
            return result;
        }

        private Operators TypecastOperator(string opr)
        {
            // Only called after IsOperator has accepted the token, so the case-insensitive parse
            // always finds And, Or or Not.
            return (Operators)Enum.Parse(typeof(Operators), opr, true);
        }
        internal struct PrecedensAssociativity
        {
            public enum Asso
            {
                Left,
                Right
            }
            public enum OperatorTypes
            {
                Unary, //i.e. not
                Binary, //i.e. and, or
            }
            public int Prec;
            public Asso Associativity;
            public OperatorTypes OperatorType;
            /// <summary>
            /// If no type is given, the operator is taken as binary.
            /// </summary>
            public PrecedensAssociativity(int p, Asso a, OperatorTypes ot = OperatorTypes.Binary)
            {
                Prec = p;
                Associativity = a;
                OperatorType = ot;
            }
        }
        private PrecedensAssociativity.Asso Association(Operators opr)
        {
            return m_PrecedenseDict[opr].Associativity;
        }

        /// <summary>
        /// Compares the levels of the two operators and returns -1, 0 or 1. For example, (And, Not)
        /// gives 2 against 3, which is -1.
        /// </summary>
        private int Precedence(Operators opr1, Operators opr2)
        {
            var result = 0;
            if (m_PrecedenseDict[opr1].Prec == m_PrecedenseDict[opr2].Prec)
                result = 0;
            else if (m_PrecedenseDict[opr1].Prec > m_PrecedenseDict[opr2].Prec)
                result = 1;
            else
                result = -1;
            return result;
        }

        private PrecedensAssociativity.OperatorTypes GetOperatorType(Operators opr)
        {
            return m_PrecedenseDict[opr].OperatorType;
        }

        /// <summary>
        /// The parenthesis members act only as markers on the operator stack and in the output.
        /// </summary>
        private enum Operators { And, Or, Not, LeftParenthes, RightParenthes };
    }
}
