/*
 * Builds, entirely in code, a modal window that lists pending spell-check replacements so the user
 * can confirm or cancel them before they are applied. The constructor lays out a header with
 * counts, a footer whose two buttons set DialogResult, and a scrolling stack with one card per
 * ReplacementPreviewItem. Each card shows the original and replacement words, then the Before and
 * After context. Card finds the characters those two texts share at the start and end, and Context
 * highlights only the differing middle. Color, Text, Badge and Action are static factories used by
 * every part of the layout.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;

namespace MelleRix.UI.SpellCheck
{
    public sealed class ReplacementPreviewWindow : Window
    {
        /// <summary>
        /// Parses a colour string such as "#F5F7FB" into a new brush on each call.
        /// </summary>
        private static Brush Color(string value) => (Brush)new BrushConverter().ConvertFromString(value);

        private static TextBlock Text(string value, double size, string color) => new TextBlock
        {
            Text = value,
            FontSize = size,
            Foreground = Color(color),
            TextWrapping = TextWrapping.Wrap
        };

        /// <summary>
        /// The all flag switches the wording between a bulk pass and a single replacement, and puts
        /// the item count on the confirm button; skipped only adds a badge and a note when it is
        /// above zero.
        /// </summary>
        public ReplacementPreviewWindow(IList<ReplacementPreviewItem> items, int skipped, bool all)
        {
            Title = "Xem trước thay thế — V-Format";
            Width = 850;
            Height = 700;
            MinWidth = 560;
            MinHeight = 420;
            // Caps the window at the desktop work area so the 850×700 default cannot extend past a
            // smaller screen.
            MaxWidth = SystemParameters.WorkArea.Width;
            MaxHeight = SystemParameters.WorkArea.Height;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            FontFamily = new FontFamily("Segoe UI");
            Background = Color("#F5F7FB");

            var root = new DockPanel();
            Content = root;

            var header = new StackPanel { Margin = new Thickness(24, 20, 24, 18) };
            var title = Text("Kiểm tra thay đổi trước khi áp dụng", 23, "#12243B");
            title.FontWeight = FontWeights.SemiBold;
            header.Children.Add(title);

            var summary = new WrapPanel { Margin = new Thickness(0, 12, 0, 10) };
            summary.Children.Add(Badge(items.Count + " lỗi sẽ sửa", "#E8F0FF", "#225BDC"));
            if (skipped > 0) summary.Children.Add(Badge(skipped + " lỗi giữ nguyên", "#FFF3D9", "#956000"));
            header.Children.Add(summary);
            header.Children.Add(Text(
                all
                    ? "Mỗi lỗi dùng gợi ý riêng · Áp dụng toàn bộ danh sách, kể cả mục đang ẩn bởi bộ lọc."
                    : "Kiểm tra từ thay thế và ngữ cảnh trước khi xác nhận.",
                13,
                "#546780"));
            if (skipped > 0)
            {
                header.Children.Add(Text(
                    "Giữ nguyên các lỗi thiếu gợi ý, không tạo thay đổi hoặc chồng vị trí.",
                    13,
                    "#956000"));
            }
            // Header docks top and footer docks bottom before the ScrollViewer is added, so the
            // list, as the last child, fills the remaining space between them.
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);

            var footer = new Grid { Margin = new Thickness(24, 16, 24, 18) };
            footer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            footer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            footer.Children.Add(Text("Chỉ sửa sau khi xác nhận. Có thể hoàn tác cả lượt bằng Ctrl+Z trong Word.", 12, "#546780"));
            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 12, 0, 0)
            };
            // Cancel is both the Esc button and the Enter default, so a stray Enter declines the
            // change and confirming needs the confirm button itself.
            var cancel = Action("Hủy", false);
            cancel.IsCancel = true;
            cancel.IsDefault = true;
            // Setting DialogResult closes a window shown with ShowDialog and hands true or false
            // back to the caller.
            cancel.Click += (sender, e) => DialogResult = false;
            var confirm = Action(all ? "Xác nhận sửa " + items.Count + " lỗi" : "Xác nhận thay từ này", true);
            confirm.Click += (sender, e) => DialogResult = true;
            actions.Children.Add(cancel);
            actions.Children.Add(confirm);
            // Footer row 0 holds the note text and row 1 the right-aligned buttons, so the buttons
            // sit below the note.
            Grid.SetRow(actions, 1);
            footer.Children.Add(actions);
            DockPanel.SetDock(footer, Dock.Bottom);
            root.Children.Add(footer);

            var stack = new StackPanel { Margin = new Thickness(24, 0, 16, 0) };
            // Cards are numbered from 1 in list order, so the #n badge matches the item's position
            // in the items list.
            for (int i = 0; i < items.Count; i++) stack.Children.Add(Card(items[i], i + 1));
            root.Children.Add(new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = stack
            });
        }

        private static Border Badge(string value, string background, string foreground) => new Border
        {
            Background = Color(background),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 5, 10, 5),
            Margin = new Thickness(0, 0, 8, 0),
            Child = Text(value, 13, foreground)
        };

        /// <summary>
        /// Primary buttons get a filled blue look and the other button a white look, with only the
        /// colours differing.
        /// </summary>
        private static Button Action(string label, bool primary)
        {
            var button = new Button
            {
                Content = label,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Padding = new Thickness(20, 11, 20, 11),
                Margin = new Thickness(10, 0, 0, 0),
                Background = Color(primary ? "#255FEA" : "#FFFFFF"),
                Foreground = Color(primary ? "#FFFFFF" : "#263B55"),
                BorderBrush = Color(primary ? "#255FEA" : "#D4DEEC")
            };
            // Replaces the default button chrome so the Background and BorderBrush set above
            // actually show. It adds rounded corners and dims on hover or when disabled, and it
            // darkens the border on keyboard focus. The template is parsed again for every button.
            button.Template = (ControlTemplate)XamlReader.Parse(@"<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'><Border Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='1' CornerRadius='8'><ContentPresenter Margin='{TemplateBinding Padding}' HorizontalAlignment='Center' VerticalAlignment='Center'/></Border><ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter Property='Opacity' Value='0.88'/></Trigger><Trigger Property='IsKeyboardFocused' Value='True'><Setter Property='BorderBrush' Value='#061F59'/></Trigger><Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='0.5'/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
            return button;
        }

        private static Border Card(ReplacementPreviewItem item, int number)
        {
            var panel = new StackPanel();
            var top = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
            top.Children.Add(Badge("#" + number + " · Đoạn " + item.Paragraph, "#EFF3F9", "#546780"));
            var replacement = new TextBlock { FontSize = 17, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) };
            replacement.Inlines.Add(new Run(item.Original) { Foreground = Color("#C4343D") });
            replacement.Inlines.Add(new Run("  →  ") { Foreground = Color("#8190A5") });
            replacement.Inlines.Add(new Run(item.Replacement) { Foreground = Color("#06764B") });
            top.Children.Add(replacement);
            panel.Children.Add(top);

            // Counts the leading characters Before and After share. For example, "the cat sat" and
            // "the hat sat" match on "the ", so prefix is 4. Null context is treated as empty
            // text.
            int prefix = 0;
            string before = item.Before ?? "";
            string after = item.After ?? "";
            while (prefix < before.Length && prefix < after.Length && before[prefix] == after[prefix]) prefix++;
            // Counts the shared trailing characters, bounded by length minus prefix so the two
            // regions never overlap and the middle length stays at zero or above. In the example,
            // "at sat" matches, so suffix is 6, and the middle is "c" before and "h" after. For
            // "ab" becoming "aab", prefix and suffix are both 1, so the before middle is empty and
            // the after middle is "a".
            int suffix = 0;
            while (suffix < before.Length - prefix && suffix < after.Length - prefix && before[before.Length - 1 - suffix] == after[after.Length - 1 - suffix]) suffix++;

            // Both panels get the same prefix and suffix, which is valid for each string because
            // the loops bounded them by both lengths.
            panel.Children.Add(Context("TRƯỚC", before, prefix, suffix, false));
            panel.Children.Add(Context("SAU", after, prefix, suffix, true));

            return new Border
            {
                Background = Brushes.White,
                BorderBrush = Color("#DAE3F0"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(18),
                Margin = new Thickness(0, 0, 0, 14),
                Child = panel
            };
        }

        /// <summary>
        /// Splits value into three runs: the unchanged prefix, the changed middle in bold on a red
        /// tint (before) or green tint (after), and the unchanged suffix. This relies on prefix +
        /// suffix ≤ value.Length, which Card guarantees.
        /// </summary>
        private static Border Context(string label, string value, int prefix, int suffix, bool after)
        {
            var panel = new StackPanel();
            var title = Text(label, 11, after ? "#087C50" : "#AD3E48");
            title.FontWeight = FontWeights.Bold;
            title.Margin = new Thickness(0, 0, 0, 5);
            panel.Children.Add(title);
            var text = Text("", 14, "#263B55");
            text.LineHeight = 23;
            // The middle may be empty, for a pure insertion or deletion, and then shows nothing
            // highlighted on that side.
            text.Inlines.Add(new Run(value.Substring(0, prefix)));
            text.Inlines.Add(new Run(value.Substring(prefix, value.Length - prefix - suffix))
            {
                FontWeight = FontWeights.Bold,
                Foreground = Color(after ? "#06764B" : "#C4343D"),
                Background = Color(after ? "#D5F4E4" : "#FFE0E3")
            });
            // Takes the last suffix characters; when suffix is 0 this is the empty string.
            text.Inlines.Add(new Run(value.Substring(value.Length - suffix)));
            panel.Children.Add(text);
            return new Border
            {
                Background = Color(after ? "#F0FAF5" : "#FFF5F5"),
                CornerRadius = new CornerRadius(7),
                Padding = new Thickness(12, 9, 12, 9),
                Margin = new Thickness(0, 0, 0, 7),
                Child = panel
            };
        }
    }
}
