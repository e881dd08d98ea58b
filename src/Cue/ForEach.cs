using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Markup;

namespace Cue;

public enum ForEachMode
{
    Inline,
    Wrap
}

/// <summary>
/// An inline for a TextBlock that repeats the Runs written inside it once for each item of ItemsSource;
/// each copy's bindings read that item. With Mode Wrap each item stands on its own line.
/// </summary>
[ContentProperty(nameof(Template))]
public class ForEach : Span
{
    public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
        nameof(ItemsSource), typeof(IEnumerable), typeof(ForEach),
        new PropertyMetadata(null, (owner, e) => ((ForEach)owner).OnItemsSourceChanged(e)));

    public IEnumerable ItemsSource
    {
        get => (IEnumerable)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public ForEachMode Mode { get; set; }

    /// <summary>The Runs written inside the element, copied for every item.</summary>
    public List<Run> Template { get; } = [];

    public override void EndInit()
    {
        base.EndInit();
        Rebuild();
    }

    private void OnItemsSourceChanged(DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is INotifyCollectionChanged oldItems)
            oldItems.CollectionChanged -= OnItemsChanged;
        if (e.NewValue is INotifyCollectionChanged newItems)
            newItems.CollectionChanged += OnItemsChanged;
        Rebuild();
    }

    private void OnItemsChanged(object sender, NotifyCollectionChangedEventArgs e) => Rebuild();

    private void Rebuild()
    {
        Inlines.Clear();
        if (ItemsSource == null)
            return;

        foreach (var item in ItemsSource)
        {
            if (Mode == ForEachMode.Wrap && Inlines.Count > 0)
                Inlines.Add(new LineBreak());

            var copy = new Span { DataContext = item };
            foreach (var run in Template)
            {
                // Runs written on their own lines inside a TextBlock stand a space apart; so do the copies.
                if (copy.Inlines.Count > 0)
                    copy.Inlines.Add(new Run(" "));
                var runCopy = new Run { FontWeight = run.FontWeight, FontStyle = run.FontStyle };
                if (BindingOperations.GetBindingBase(run, Run.TextProperty) is { } binding)
                    BindingOperations.SetBinding(runCopy, Run.TextProperty, binding);
                else
                    runCopy.Text = run.Text;
                copy.Inlines.Add(runCopy);
            }
            Inlines.Add(copy);
        }
    }
}
