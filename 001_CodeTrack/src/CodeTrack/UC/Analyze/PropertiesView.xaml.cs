/*
 * Exposes as SelectedObject the details of what a store has selected: the method info of the first
 * selected call, or else the selected info tree item. When Store is replaced, the view moves its
 * StoreInvalidated handler from the old store to the new one and recomputes SelectedObject. After
 * that, only selection, info tree, marking and finished-calculation events recompute it.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CodeTrack.Converters;
using CodeTrack.Data;

namespace CodeTrack.UC.Analyze
{
  /// <summary>
  /// The properties pane of a StoreViewDocument: follows the store's selection.
  /// </summary>
  public partial class PropertiesView : UserControl
  {
    public static readonly DependencyProperty StoreProperty = DependencyProperty.Register("Store", typeof(Store), typeof(PropertiesView), new PropertyMetadata(null, OnStorePropertyChanged));
    public static readonly DependencyProperty SelectedObjectProperty = DependencyProperty.Register("SelectedObject", typeof(object), typeof(PropertiesView), new PropertyMetadata(null));

    public PropertiesView()
    {
      InitializeComponent();
    }

    public Store Store
    {
      get { return (Store)GetValue(StoreProperty); }
      set { SetValue(StoreProperty, value); }
    }

    public object SelectedObject
    {
      get { return GetValue(SelectedObjectProperty); }
      set { SetValue(SelectedObjectProperty, value); }
    }

    /// <summary>
    /// Unhooking from the old store keeps a replaced store from updating this view and from holding
    /// a reference to it through the event.
    /// </summary>
    static void OnStorePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      var view = (PropertiesView)d;
      var oldStore = e.OldValue as Store;
      if (oldStore != null)
        oldStore.InvalidationDispatcher.StoreInvalidated -= view.OnStoreInvalidation;
      var newStore = e.NewValue as Store;
      if (newStore != null)
        newStore.InvalidationDispatcher.StoreInvalidated += view.OnStoreInvalidation;
      view.Update();
    }

    void OnStoreInvalidation(object sender, StoreInvalidatedEventArgs e)
    {
      // Other invalidation kinds leave SelectedObject unchanged.
      switch (e.Kind)
      {
        case StoreInvalidationEventKinds.SelectionChanged:
        case StoreInvalidationEventKinds.SelectedInfoTreeItemChanged:
        case StoreInvalidationEventKinds.CallMarked:
        case StoreInvalidationEventKinds.StoreCalculationFinished:
          Update();
          break;
      }
    }

    void Update()
    {
      var store = Store;
      // Without a store, the pane is cleared.
      if (store == null)
      {
        SelectedObject = null;
        return;
      }
      // When several calls are selected, only the first is shown. When none are selected, the info
      // tree item is passed through CallToPropertiesConverter.GetInfoTreeItem.
      var calls = store.GetSelectedCalls();
      SelectedObject = calls.Any()
        ? store.GetMethodCallInfo(calls.First())
        : CallToPropertiesConverter.GetInfoTreeItem(store.GetSelectedInfoTreeItem());
    }
  }
}
