using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ConnectOrderPrint
{
    /// <summary>
    /// The order tab's details of one order, in white cards: customer, items, totals, payment and
    /// delivery, notes. RenderedOrder is the serialized order it drew, so a refresh can tell
    /// whether anything changed.
    /// </summary>
    public class OrderDetailsView : Panel
    {
        public readonly string RenderedOrder;

        /// <summary>
        /// With autoSize the view grows to its content; otherwise it keeps its size and scrolls.
        /// width is the space the cards are laid out for.
        /// </summary>
        public OrderDetailsView(Order order, bool autoSize, int width)
        {
            RenderedOrder = Disk.Json.Serialize(order);
            AutoSize = autoSize; AutoScroll = !autoSize; BackColor = Color.FromArgb(241, 246, 249);
            var cardWidth = Math.Max(280, width - 48);
            var column = new FlowLayoutPanel { Location = new Point(12, 8), AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Color.Transparent };
            column.Controls.Add(new Label { Name = "order_status_caption", Text = (order.date ?? "") + "  •  " + (order.status_name ?? order.status), AutoSize = true, ForeColor = MainForm.Muted, Margin = new Padding(4, 4, 4, 8) });
            Func<decimal, string> money = amount => amount.ToString("0.00", L.Culture) + " " + order.currency;
            column.Controls.Add(Card(L.T("Kupac"), cardWidth, order.customer, order.phone, order.email, order.address));
            var items = new List<string>();
            foreach (var item in order.items ?? new List<Item>())
            {
                items.Add(item.quantity.ToString("0.##", L.Culture) + " × " + item.name);
                items.Add(item.options);
                items.Add("    " + money(item.price) + " / kom   = " + money(item.price * item.quantity));
            }
            column.Controls.Add(Card(L.T("Artikli"), cardWidth, items.ToArray()));
            column.Controls.Add(Card(L.T("Ukupno"), cardWidth, order.discount != 0 ? L.T("Popust: ") + money(order.discount) : null,
                L.T("Dostava: ") + money(order.shipping_cost), L.T("UKUPNO: ") + money(order.total)));
            column.Controls.Add(Card(L.T("Plaćanje i isporuka"), cardWidth, L.T("Plaćanje: ") + order.payment, L.T("Isporuka: ") + order.shipping,
                ReceiptRenderer.ValidDelivery(order.delivery) ? L.T("Termin: ") + order.delivery : null, order.delivery_message));
            if (!string.IsNullOrWhiteSpace(order.notes)) column.Controls.Add(Card(L.T("Napomena"), cardWidth, order.notes));
            Controls.Add(column);
        }

        /// <summary>
        /// A white card with a bold title and one wrapped label per non-blank line.
        /// </summary>
        static Control Card(string title, int width, params string[] lines)
        {
            var card = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, MinimumSize = new Size(width, 0), BackColor = Color.White, Padding = new Padding(12), Margin = new Padding(0, 0, 0, 10) };
            card.Controls.Add(new Label { Text = title.ToUpper(L.Culture), AutoSize = true, ForeColor = MainForm.Muted, Font = new Font("Segoe UI", 9, FontStyle.Bold) });
            foreach (var line in lines.Where(l => !string.IsNullOrWhiteSpace(l)))
                card.Controls.Add(new Label { Text = line, AutoSize = true, MaximumSize = new Size(width - 28, 0), ForeColor = MainForm.Ink, UseMnemonic = false });
            return card;
        }
    }
}
