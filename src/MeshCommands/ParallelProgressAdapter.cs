/*
 * Splits one parent progress reporter into a fixed number of per-subtask reporters for work
 * running in parallel. Each subtask reports through the IProgress at its index, and every report
 * lands in InnerReportsHome. That method keeps the latest value per subtask, updates a shared
 * running total, and passes the total divided by the subtask count to the parent. For example, 4
 * subtasks at 1, 0.5, 0 and 0 give a total of 1.5, and the parent receives 0.375. The total is
 * mostly adjusted by deltas, and on every subtask-count-th report it is rebuilt from all stored
 * values.
 */
using System;
using System.Linq;

namespace MeshCommands
{
    class ParallelProgressAdapter
    {
        private IProgress<double> m_overall_view;
        private readonly double[] m_progress_amounts;
        private readonly IProgress<double>[] m_progresses;
        private double m_total_progress;
        private volatile int m_ticks;
        private readonly int m_subtasks_amount;
        private readonly double m_subtasks_amount_inverted;
        public ParallelProgressAdapter(IProgress<double> parent, int subtasksAmount)
        {
            m_subtasks_amount = subtasksAmount;
            // With zero subtasks the arrays are empty and no inner reporter exists, so
            // InnerReportsHome and its modulo by the count are never reached.
            if (subtasksAmount != 0)
            {
                m_subtasks_amount_inverted = 1.0 / subtasksAmount;
            }
            else
            {
                m_subtasks_amount_inverted = 1.0;
            }
            m_overall_view = parent;
            m_progress_amounts = new double[subtasksAmount];
            m_progresses = new IProgress<double>[subtasksAmount];
            for (int i = 0; i < m_progresses.Length; i++)
            {
                m_progresses[i] = new InnerProgress(i, this);
            }
        }
        public IProgress<double> this[int index] { get => m_progresses[index]; } 
        /// <summary>
        /// Atomically adds <paramref name="value"/> to <paramref name="location"/>
        /// and returns the new value.
        /// </summary>
        public static double InterlockedAdd(ref double location, double value)
        {
            double currentStateOfLocation = location,
                   predictionOfLocationTransition, computedValue;
            // Compare-and-swap loop: the sum is written only if location still holds the value the
            // sum was built from. Otherwise the loop retries with the value that CompareExchange
            // returned.
            do
            {
                predictionOfLocationTransition = currentStateOfLocation;
                computedValue = predictionOfLocationTransition + value;
                currentStateOfLocation =
                    System.Threading.Interlocked.CompareExchange(
                        ref location, computedValue, predictionOfLocationTransition
                        );
            }
            while (currentStateOfLocation != predictionOfLocationTransition);

            return computedValue;
        }
        private void InnerReportsHome(int index, double value)
        {
            int ticked = System.Threading.Interlocked.Increment(ref m_ticks);
            // Report counts that are multiples of the subtask count take the else branch. With 4
            // subtasks, reports 4, 8 and 12 rebuild the total, and all other reports add a delta.
            if (ticked % m_subtasks_amount > 0)
            {
                //non-atomic read and write combination
                double previous_value = m_progress_amounts[index];
                m_progress_amounts[index] = value;
                double delta = value - previous_value;
                //atomic read and write of total value
                InterlockedAdd(ref m_total_progress, delta);
            }
            else
            {
                m_progress_amounts[index] = value;

                //periodically recompute the total from all subtask amounts
                double actualValue = 0.0;
                for (int i = 0; i < m_subtasks_amount; i++)
                {
                    actualValue += System.Threading.Volatile.Read(ref m_progress_amounts[i]);
                }
                System.Threading.Interlocked.Exchange(ref m_total_progress, actualValue);
            }

            // The parent receives the mean of the latest subtask values.
            m_overall_view.Report(System.Threading.Volatile.Read(ref m_total_progress) * m_subtasks_amount_inverted);
        }

        private class InnerProgress : IProgress<double>
        {
            internal int m_index;
            internal ParallelProgressAdapter m_parent;
            public InnerProgress(int index, ParallelProgressAdapter parent)
            {
                m_parent = parent;
                m_index = index;
            }
            public void Report(double value)
            {
                m_parent.InnerReportsHome(m_index, value);
            }
        }
    }
}
