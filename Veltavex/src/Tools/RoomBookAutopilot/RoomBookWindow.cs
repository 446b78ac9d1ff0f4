/*
 * A dialog that loads the saved Room Book options from the user config and lists the rooms those
 * options cover. It preselects every listed room and, on request, passes the selected room ids to
 * `CreateRoomBooks` without preview fingerprints or a document key. Afterwards it shows the
 * created, skipped and failed counts plus any errors, then rebuilds the list from the model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Veltavex.Shared.Core;
using Veltavex.Shared.Tools;

namespace Veltavex.Tools.RoomBookAutopilot
{
    /// <summary>
    /// The classic dialog: lists the rooms the saved options cover and creates their room books.
    /// </summary>
    public sealed class RoomBookWindow : Window
    {
        private readonly ToolLaunchContext _ctx;
        private readonly RoomBookOptions _options;
        private readonly ListBox _rooms = new ListBox { SelectionMode = SelectionMode.Extended, Height = 320 };
        private readonly TextBlock _status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) };
        /// <summary>
        /// Index-aligned with the list box items, which `CreateSelected` relies on to map a label
        /// back to its room.
        /// </summary>
        private List<RoomBookCandidate> _candidates = new List<RoomBookCandidate>();

        public RoomBookWindow(ToolLaunchContext ctx)
        {
            _ctx = ctx;
            // The default options, in dictionary form, are passed as the fallback to the user
            // config lookup before being turned back into options.
            _options = RoomBookRules.OptionsFromDictionary(
                UserConfig.GetUserConfig("room_book_autopilot", RoomBookRules.OptionsToDictionary(new RoomBookOptions())));
            Title = "Sheet & Room Book Autopilot";
            Width = 520;
            SizeToContent = SizeToContent.Height;
            var create = new Button { Content = "Seçili mahaller için föy oluştur", Margin = new Thickness(0, 0, 8, 0) };
            create.Click += (s, e) => CreateSelected();
            var close = new Button { Content = "Kapat" };
            close.Click += (s, e) => Close();
            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            buttons.Children.Add(create);
            buttons.Children.Add(close);
            var root = new StackPanel { Margin = new Thickness(10) };
            root.Children.Add(_rooms);
            root.Children.Add(_status);
            root.Children.Add(buttons);
            Content = root;
            LoadRooms();
        }

        private void LoadRooms()
        {
            // Candidates are collected fresh from the document on every call, then filtered by the
            // saved options.
            _candidates = RoomBookRules.FilterCandidates(RoomBookService.CollectCandidates(_ctx.Doc), _options);
            _rooms.ItemsSource = _candidates.Select(c => c.RoomNumber + " — " + c.RoomName + " (" + c.LevelName + ")").ToList();
            // Every listed room starts selected, so pressing create right away covers the whole
            // filtered list.
            _rooms.SelectAll();
            _status.Text = _candidates.Count + " mahal listelendi.";
        }

        private void CreateSelected()
        {
            // `Items` holds the same label strings built in `LoadRooms`, so a label's index in
            // `Items` is its candidate's index in `_candidates`.
            var ids = _rooms.SelectedItems.Cast<string>().Select(label => _candidates[_rooms.Items.IndexOf(label)].RoomId).ToList();
            if (ids.Count == 0)
            {
                _status.Text = "En az 1 mahal seçilmelidir.";
                return;
            }
            try
            {
                // No preview fingerprints or document key are passed, so validation here has no
                // preview to compare against.
                RoomBookExecutionResultDto result = RoomBookService.CreateRoomBooks(_ctx.Doc, ids, _options, null, null);
                _status.Text = $"{result.CreatedCount} pafta, {result.TotalViewsCreated} görünüm üretildi ({result.SkippedCount} atlandı, {result.FailedCount} hata)."
                    + (result.Errors.Count > 0 ? "\n" + string.Join("\n", result.Errors) : string.Empty);
                // Reloading refreshes the list after creation and resets the selection to all
                // rooms.
                LoadRooms();
            }
            catch (Exception ex)
            {
                // Exceptions that escape `CreateRoomBooks`, including cancellation, are shown as
                // the status text instead of closing the dialog.
                _status.Text = ex.Message;
            }
        }
    }
}
