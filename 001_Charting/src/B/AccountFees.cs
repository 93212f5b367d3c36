namespace B
{
    /// <summary>
    /// Fees per side and contract for each account. Only simulated (paper) accounts carry fees
    /// here; a live bridge reports balances already net of its broker's fees, so outside simulator
    /// mode every account charges nothing.
    /// </summary>
    public sealed class AccountFees
    {
        private readonly Dictionary<string, double> _perSide = new();
        private bool _simulator;

        public void SetSimulator(bool simulator) { lock (_perSide) _simulator = simulator; }

        public void Set(string account, double perSide) { lock (_perSide) _perSide[account] = Math.Max(0, perSide); }

        public void Remove(string account) { lock (_perSide) _perSide.Remove(account); }

        /// <summary>Fee for one side of qty contracts, e.g. 2.10 per side on 3 lots is 6.30.</summary>
        public double For(string account, double qty)
        {
            lock (_perSide)
                return _simulator && _perSide.TryGetValue(account, out var fee) ? fee * Math.Abs(qty) : 0;
        }
    }
}
