/*
 * Models a yearly schedule of period start months as a ring of linked nodes, and finds the period
 * that contains a given date. MonthCycle builds the ring from a month list or a compact text form.
 * ComputePeriod finds the node whose month most recently began on or before the date, and pairs
 * that start date with a deadline. MonthPeriod keeps its node, so stepping to earlier or later
 * periods walks the ring and adds the month gaps MonthNode measures across year ends. The cycle's
 * month offset only shifts the months printed in period text, never the period boundaries.
 */
using System;
using System.Collections.Generic;

namespace Sytetro.welneTiaCore.PeriodCycleUtility
{
    public class MonthCycle
    {
        /// <summary>
        /// Every month starts its own period and the deadline is one month later, e.g. a date in
        /// May 2024 gives a period beginning 2024-05-01 with deadline 2024-06-01.
        /// </summary>
        static public MonthCycle MonthlyCycle()
        {
            return new MonthCycle(new int[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12 }, 0, 1, 0);
        }

        /// <summary>
        /// Holds the nodes in the order the months were given; the same nodes are also linked as a
        /// ring, so the last node's next is the first.
        /// </summary>
        List<MonthNode> _nodes;
        /// <summary>
        /// Shifts only the months shown in period text; ComputePeriod does not read it.
        /// </summary>
        int _offsetMonths;
        /// <summary>
        /// The deadline is the period begin plus these months, then plus these days.
        /// </summary>
        int _deadlineMonths;
        int _deadlineDays;

        public MonthCycle(int[] months, int offsetMonths, int deadlineMonths, int deadlineDays = 0)
        {
            _nodes = new List<MonthNode>();
            _offsetMonths = offsetMonths;
            _deadlineMonths = deadlineMonths;
            _deadlineDays = deadlineDays;

            foreach (int month in months)
            {
                append(month);
            }
        }

        public MonthPeriod ComputePeriod(DateTime date, bool skipDeadline = false)
        {
            // Without nodes there is no period to find.
            if (_nodes.Count == 0) return null;

            MonthNode node = null;
            int month = date.Month;

            // Picks the first node whose month is after the date's month; the ring node before it
            // starts the period, e.g. months 1,4,7,10 and a February date stop at 4, giving
            // January.
            foreach (MonthNode n in _nodes)
            {
                if (n.Month > month)
                {
                    node = n;
                    break;
                }
            }

            // No later month means the date falls at or after the last start month, so wrapping to
            // the first node makes Prev() the last node, e.g. November with 1,4,7,10 gives
            // October.
            if (node == null) node = FirstNode;

            MonthNode prevNode = node.Prev();
            DateTime periodBegin;

            // A start month later than the date's month means the period began in the previous
            // year, e.g. January with months 4,7,10 gives October of the year before.
            if (month < prevNode.Month)
            {
                periodBegin = new DateTime(date.Year - 1, prevNode.Month, 1);
            }
            else
            {
                periodBegin = new DateTime(date.Year, prevNode.Month, 1);
            }

            DateTime deadline = ComputeDeadline(periodBegin);

            if (skipDeadline)
            {
                // Once the deadline has been reached, the date counts toward the following period;
                // this step is taken at most once.
                if (date >= deadline)
                {
                    periodBegin = periodBegin.AddMonths(prevNode.NextMonths());
                    prevNode = prevNode.Next();
                    deadline = ComputeDeadline(periodBegin);
                }
            }

            return new MonthPeriod(this, prevNode, periodBegin, deadline);
        }

        public DateTime ComputeDeadline(DateTime begin)
        {
            return begin.AddMonths(_deadlineMonths).AddDays(_deadlineDays);
        }

        public MonthNode FirstNode
        {
            get
            {
                if (_nodes.Count == 0) return null;
                return _nodes[0];
            }
        }

        public MonthNode LastNode
        {
            get
            {
                if (_nodes.Count == 0) return null;
                return _nodes[_nodes.Count - 1];
            }
        }

        public List<MonthNode> Nodes
        {
            get
            {
                return _nodes;
            }
        }

        private MonthNode append(int month)
        {
            return MonthNode.InsertTo(this, month);
        }

        public int OffsetMonths
        {
            get { return _offsetMonths; }
        }

        /// <summary>
        /// Writes one character per node, 1-9 as digits and 10-12 as A-C, then a signed offset
        /// after a comma when it is nonzero, e.g. months 1,4,7,10 with offset 2 give "147A,+2". The
        /// deadline settings are not written.
        /// </summary>
        public override string ToString()
        {
            List<char> months = new List<char>();

            foreach (MonthNode node in _nodes)
            {
                if (node.Month < 10)
                {
                    months.Add((char)('0' + node.Month));
                }
                else
                {
                    months.Add((char)('A' + (node.Month - 10)));
                }
            }

            if (_offsetMonths > 0)
            {
                return string.Join("", months) + ",+" + _offsetMonths;
            }
            else if (_offsetMonths < 0)
            {
                return string.Join("", months) + ",-" + (-_offsetMonths);
            }

            return string.Join("", months);
        }

        /// <summary>
        /// Rebuilds the nodes from text in the ToString form; the deadline fields keep their
        /// current values.
        /// </summary>
        public void FromString(string value)
        {
            _nodes.Clear();

            string[] items = value.Split(',');

            // After the first comma, the first character is the sign, and only '-' makes the
            // offset negative. The rest must parse as an integer, or Convert.ToInt32 throws. An
            // empty part after the comma throws when its first character is read.
            if (items.Length > 1)
            {
                value = items[0];

                string offsetText = items[1];
                char sign = offsetText[0];
                int offset = Convert.ToInt32(offsetText.Substring(1));

                if (sign == '-')
                {
                    _offsetMonths = -offset;
                }
                else
                {
                    _offsetMonths = offset;
                }
            }
            else
            {
                _offsetMonths = 0;
            }

            // Characters other than digits and A-C in either case are skipped; '0' inserts a month
            // 0.
            foreach (char ch in value)
            {
                if (ch >= '0' && ch <= '9')
                {
                    MonthNode.InsertTo(this, ch - '0');
                }
                else if (ch >= 'A' && ch <= 'C')
                {
                    MonthNode.InsertTo(this, 10 + (ch - 'A'));
                }
                else if (ch >= 'a' && ch <= 'c')
                {
                    MonthNode.InsertTo(this, 10 + (ch - 'a'));
                }
            }
        }
    }

    /// <summary>
    /// One start month in a circular doubly linked ring; a node links to itself until InsertTo
    /// splices it into a cycle.
    /// </summary>
    public class MonthNode
    {
        int _month;
        MonthNode _prev;
        MonthNode _next;

        public int Month
        {
            get { return _month; }
        }

        /// <summary>
        /// Follows count links backward, and a negative count walks forward instead; counts larger
        /// than the ring go around it again.
        /// </summary>
        public MonthNode Prev(int count = 1)
        {
            if (count < 0)
            {
                return Next(-count);
            }

            MonthNode node = this;

            for (int i = 0; i < count; ++i )
            {
                node = node._prev;
            }

            return node;
        }

        public MonthNode Next(int count = 1)
        {
            if (count < 0)
            {
                return Prev(-count);
            }

            MonthNode node = this;

            for (int i = 0; i < count; ++i)
            {
                node = node._next;
            }

            return node;
        }

        /// <summary>
        /// Sums the month gaps walking backward as a negative number. A previous month at or after
        /// the current one crosses a year end, so 12 more are subtracted, e.g. stepping back from 1
        /// to 10 gives 10-1-12 = -3.
        /// </summary>
        public int PrevMonths(int count = 1)
        {
            if (count < 0)
            {
                return NextMonths(-count);
            }

            MonthNode node = this;
            int months = 0;

            for (int i = 0; i < count; ++i)
            {
                if (node._month <= node._prev._month)
                {
                    months += node._prev._month - node._month - 12;
                }
                else
                {
                    months += node._prev._month - node._month;
                }

                node = node._prev;
            }

            return months;
        }

        /// <summary>
        /// Sums the forward month gaps. A next month at or before the current one crosses a year
        /// end and adds 12, e.g. 10 to 1 gives 1-10+12 = 3. A single-node ring gives 12 per step,
        /// so every step is at least one month.
        /// </summary>
        public int NextMonths(int count = 1)
        {
            if (count < 0)
            {
                return PrevMonths(-count);
            }

            MonthNode node = this;
            int months = 0;

            for (int i = 0; i < count; ++i)
            {
                if (node._next._month <= node._month)
                {
                    months += node._next._month - node._month + 12;
                }
                else
                {
                    months += node._next._month - node._month;
                }

                node = node._next;
            }

            return months;
        }

        /// <summary>
        /// Splices the new node between the current last and first nodes, then appends it to the
        /// list, so list order matches ring order. The first node added stays linked to itself
        /// because the cycle is still empty.
        /// </summary>
        public static MonthNode InsertTo(MonthCycle cycle, int month)
        {
            MonthNode node = new MonthNode(month);
            MonthNode first = cycle.FirstNode;
            MonthNode last = cycle.LastNode;

            if (first != null)
            {
                first._prev = node;
                last._next = node;
                node._next = first;
                node._prev = last;
            }

            cycle.Nodes.Add(node);
            return node;
        }

        /// <summary>
        /// Because this constructor is private, nodes can only be created through InsertTo.
        /// </summary>
        private MonthNode(int month)
        {
            _month = month;
            _prev = this;
            _next = this;
        }
    }

    /// <summary>
    /// One period of a cycle, made of its ring node, begin date and deadline; neighbouring periods
    /// are derived by walking the node's ring.
    /// </summary>
    public class MonthPeriod
    {
        MonthCycle _cycle;
        MonthNode _node;

        public MonthPeriod(MonthCycle cycle, MonthNode node, DateTime begin, DateTime deadline)
        {
            _cycle = cycle;
            _node = node;
            Begin = begin;
            Deadline = deadline;
        }

        public DateTime Begin { get; private set; }
        public DateTime Deadline { get; private set; }
        public MonthCycle Cycle { get { return _cycle; } }

        public MonthPeriod PrevPeriod(int count = 1)
        {
            // The month step comes from the ring, e.g. with 1,4,7,10 the period beginning
            // 2024-01-01 steps back three months to 2023-10-01. The deadline is then recomputed
            // from the new begin.
            var begin = Begin.AddMonths(_node.PrevMonths(count));

            return new MonthPeriod(_cycle, _node.Prev(count), begin, _cycle.ComputeDeadline(begin));
        }

        public MonthPeriod NextPeriod(int count = 1)
        {
            var begin = Begin.AddMonths(_node.NextMonths(count));

            return new MonthPeriod(_cycle, _node.Next(count), begin, _cycle.ComputeDeadline(begin));
        }

        public MonthPeriod ThisPeriod()
        {
            return new MonthPeriod(_cycle, _node, Begin, Deadline);
        }

        /// <summary>
        /// Shows the months from Begin to the month before the next period begins, both shifted by
        /// the cycle offset, e.g. 2024-01 to 2024-03 print as 2024年1-3月.
        /// </summary>
        public override string ToString()
        {
            var date1 = Begin;
            var date2 = NextPeriod().Begin;

            DateTime output1 = new DateTime(date1.Year, date1.Month, 1);
            DateTime output2 = new DateTime(date2.Year, date2.Month, 1).AddMonths(-1);

            if (_cycle.OffsetMonths != 0)
            {
                return ConvertPeriodText(output1.AddMonths(_cycle.OffsetMonths), output2.AddMonths(_cycle.OffsetMonths));
            }

            return ConvertPeriodText(output1, output2);
        }

        /// <summary>
        /// The form depends on the two months. An end before the start, or the same month, prints
        /// only the end. Different years print both with their years. The same year prints the year
        /// once, followed by a month range.
        /// </summary>
        public static string ConvertPeriodText(DateTime date1, DateTime date2)
        {
            if (date2 < date1)
            {
                return date2.ToString("yyyy年M月");
            }
            else
            {
                if (date2.Year != date1.Year)
                {
                    return date1.ToString("yyyy年M月-") + date2.ToString("yyyy年M月");
                }
                else
                {
                    if (date2.Month != date1.Month)
                    {
                        return date1.ToString("yyyy年M-") + date2.ToString("M月");
                    }
                    else
                    {
                        return date2.ToString("yyyy年M月");
                    }
                }
            }
        }

        /// <summary>
        /// Builds the same range as ToString but without years. A range crossing a year end gives
        /// the end month the extra literal in its format, e.g. 2024-11 to 2025-01 gives 11月-隔年1月.
        /// </summary>
        public static string ConvertPeriodTextWithoutYear(MonthPeriod period)
        {
            var date1 = period.Begin;
            var date2 = period.NextPeriod(1).Begin;

            DateTime output1 = new DateTime(date1.Year, date1.Month, 1);
            DateTime output2 = new DateTime(date2.Year, date2.Month, 1).AddMonths(-1);
            int offsetMonths = period.Cycle.OffsetMonths;

            if (offsetMonths != 0)
            {
                output1 = output1.AddMonths(offsetMonths);
                output2 = output2.AddMonths(offsetMonths);
            }

            if (output2 < output1)
            {
                return output2.ToString("M月");
            }
            else
            {
                if (output2.Year != output1.Year)
                {
                    return output1.ToString("M月-") + output2.ToString("隔年M月");
                }
                else
                {
                    if (output2.Month != output1.Month)
                    {
                        return output1.ToString("M-") + output2.ToString("M月");
                    }
                    else
                    {
                        return output2.ToString("M月");
                    }
                }
            }
        }
    }
}
