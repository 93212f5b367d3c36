using Flow.Protocol;

namespace Charting {
    /// <summary>Order lines drawn on a chart, kept for hit tests (drag to modify, right-click to cancel).</summary>
    public static class OrderOverlay {
        public sealed class OrderLine {
            private readonly string orderId;
            private readonly double screenY;
            private readonly double price;
            private readonly OrdType type;

            public OrderLine(string orderId, double y, double price, OrdType type) {
                this.orderId = orderId;
                this.screenY = y;
                this.price = price;
                this.type = type;
            }

            public string GetOrderId() => orderId;
            public double GetY() => screenY;
            public double GetPrice() => price;
            public OrdType GetOrdType() => type;
        }
    }
}
