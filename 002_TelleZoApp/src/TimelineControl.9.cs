using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TelleZo.Core;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
namespace TelleZo.App;
public sealed partial class TimelineControl : Control
{
    private struct lq
    {
        public DrawingContext context;
    }

    private sealed partial class ly
    {
        /// <summary>
        /// Backspace, Delete or Ctrl+V means the method text was edited by hand, so the chosen
        /// preset id no longer matches it and is cleared.
        /// </summary>
        internal void cho(object sender, KeyEventArgs e)
        {
            var key = e.Key;
            var flag = key == Key.Back || key == Key.Delete;
            if (flag || (e.Key == Key.V && e.KeyModifiers.HasFlag(KeyModifiers.Control)))
            {
                chk.labelMethodPreset = null;
            }
        }

        internal MenuItem chp(LabelOption option)
        {
            var menuItem = new MenuItem();
            menuItem.Header = option.Caption;
            menuItem.Click += delegate (object _, RoutedEventArgs _)
            {
                // The flag is raised only while the caption is written, so text-change handling
                // can tell a preset pick from typing; the id is set after it is lowered.
                chk.choosingMethod = true;
                chk.labelMethod.Text = option.Caption;
                chk.choosingMethod = false;
                chk.labelMethodPreset = option.Id;
                chk.labelMethod.Focus(NavigationMethod.Unspecified);
            };
            return menuItem;
        }

        internal void chq(object sender, RoutedEventArgs e)
        {
            suggestions.ContextMenu.Open(suggestions);
        }

        internal void chr(string title, Control input)
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("58,*")
            };
            var item = new TextBlock
            {
                Text = title,
                Foreground = Brushes.WhiteSmoke,
                VerticalAlignment = VerticalAlignment.Center
            };
            grid.Children.Add(item);
            Grid.SetColumn(input, 1);
            grid.Children.Add(input);
            panel.Children.Add(grid);
        }

        internal void chs(object sender, RoutedEventArgs e)
        {
            chk.SaveLabelInputs();
        }

        internal void cht(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Escape ends an active label drag before it cancels the edit, so one press never
                // does both.
                if (chk.draggedLabel != null)
                {
                    chk.CancelLabelDrag();
                }
                else
                {
                    chk.CancelLabelEdit();
                }
                e.Handled = true;
                return;
            }
            if (e.Key != Key.Enter)
            {
                return;
            }
            // With the load drop-down open, Enter is left unhandled so the drop-down can take its
            // selection first; saving is posted at Input priority to run after that.
            if (chk.labelLoad.IsDropDownOpen)
            {
                Dispatcher.UIThread.Post(chk.SaveLabelInputs, DispatcherPriority.Input);
            }
            else
            {
                chk.SaveLabelInputs();
                e.Handled = true;
            }
        }

        internal void chu(object sender, PointerPressedEventArgs e)
        {
            // Presses in another top-level or inside the pop-up are ignored; only clicks outside
            // the pop-up that miss every label cancel the edit.
            Visual visual = e.Source as Visual;
            if (visual != null && (TopLevel.GetTopLevel(visual) != owner || visual == openedPopup.Child || openedPopup.Child.IsVisualAncestorOf(visual)))
            {
                return;
            }
            var point = e.GetPosition(chk);
            if (chk.HitLabel(point) == null)
            {
                chk.CancelLabelEdit();
                e.Handled = true;
            }
        }

        internal void chv(object sender, GotFocusEventArgs e)
        {
            // While focus is waiting to be restored, focus changes are not recorded, so the
            // element focused before minimizing is kept.
            if (!restoreFocus && (e.Source as InputElement) is InputElement inputElement)
            {
                if (inputElement == chk || inputElement == openedPopup.Child || openedPopup.Child.IsVisualAncestorOf(inputElement))
                {
                    lastFocused = inputElement;
                }
            }
        }

        internal void chw()
        {
            // Focus returns only once the window is neither minimized nor inactive and the pop-up
            // is still open; the flag stays set until then.
            if (restoreFocus && owner is Window { WindowState: not WindowState.Minimized } window && window.IsActive && openedPopup.IsOpen)
            {
                lastFocused?.Focus(NavigationMethod.Unspecified);
                restoreFocus = false;
            }
        }

        internal void chx(object sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property != Window.WindowStateProperty)
            {
                return;
            }
            var window = owner as Window;
            if (window != null && window.WindowState == WindowState.Minimized)
            {
                restoreFocus = true;
            }
            else
            {
                // Restoring is posted rather than run at once, because the window state changes
                // before the window is active again.
                Dispatcher.UIThread.Post(chw, DispatcherPriority.Input);
            }
        }

        internal void chy(object sender, EventArgs e)
        {
            Dispatcher.UIThread.Post(chw, DispatcherPriority.Input);
        }

        internal void chz(object sender, EventArgs e)
        {
            chk.CancelLabelEdit();
        }

        /// <summary>
        /// Undoes every subscription made for the pop-up and clears the draft, so a later edit
        /// starts from an empty state; it also clears its own reference so it runs once per pop-up.
        /// </summary>
        internal void cia()
        {
            panel.RemoveHandler(InputElement.GotFocusEvent, chv);
            chk.RemoveHandler(InputElement.GotFocusEvent, chv);
            owner?.RemoveHandler(InputElement.PointerPressedEvent, chu);
            Window window = owner as Window;
            if (window != null)
            {
                window.PropertyChanged -= chx;
                window.Activated -= chy;
                window.Closed -= chz;
            }
            chk.LogicalChildren.Remove(openedPopup);
            chk.LabelDraft = null;
            chk.labelBefore = null;
            chk.labelPopupCleanup = null;
            chk.InvalidateLabels();
        }

        internal void cib(object sender, EventArgs e)
        {
            // Cleanup runs before focus moves back to the timeline, so the focus handler is gone
            // by the time that focus change fires.
            chk.labelPopupCleanup?.Invoke();
            chk.Focus(NavigationMethod.Unspecified);
        }

        internal void cic()
        {
            chk.labelZone?.Focus(NavigationMethod.Unspecified);
        }
    }

    private sealed class mi
    {
        public SongRange r;

        public int lane;

        public double time;

        public TimelineControl civ;

        internal bool ciw(TimelineSong s)
        {
            return s.Song.InstanceId == r.SongInstanceId && s.Lane == lane;
        }

        /// <summary>
        /// Both ends are inclusive, so a time exactly on a song's start or end counts as inside it.
        /// </summary>
        internal bool cix(TimelineSong s)
        {
            return s.Lane == lane && time >= s.ProjectStartSeconds && time <= s.ProjectEndSeconds;
        }

        internal void ciy(object sender, RoutedEventArgs e)
        {
            civ.CopyRange();
        }

        internal void ciz(object sender, RoutedEventArgs e)
        {
            civ.DeleteRange();
        }
    }

    private struct kr
    {
        public TimelineLayout layout;

        public InOutLinePreview inOutPreview;

        public List<double> destination;
    }

    private struct lr
    {
        public Rect rect;
    }
}
