/*
 * Read-only dialog that shows a title, a subtitle and a list of strings. The items are copied into
 * a list once, so later changes to the source are not shown.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace IXRAREL.Board.Desktop;

public partial class SimpleListWindow : Window
{
    public SimpleListWindow(string title, string subtitle, IEnumerable<string> items)
    {
        InitializeComponent();
        Title = title;
        TitleText.Text = title;
        SubtitleText.Text = subtitle;
        ItemsList.ItemsSource = items.ToList();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
