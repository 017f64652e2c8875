// Stands in for the phone: it starts the app as a platform project does (Forms.Init, then
// LoadApplication), shows the current page as text and takes the user's touches as commands
// from standard input, one a line.
using System;
using System.Collections.Generic;
using System.Linq;
using RennoTia;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Phone
{
    public static class Program
    {
        private static App _app;
        private static List<Element> _elements = new List<Element>();
        private static AlertArguments _question;

        public static void Main()
        {
            Platform.Init();
            Platform.Run(() =>
            {
                _app = new App();
                // On a phone, the page's renderer sets IsPlatformEnabled when it shows the page;
                // there are no renderers here, so the flag is set by hand for the first page and
                // in Show for each page shown.
                _app.MainPage.IsPlatformEnabled = true;
                MessagingCenter.Subscribe<Page, AlertArguments>(_app, Page.AlertSignalName, (page, alert) => ShowAlert(alert));
                _app.SendStart();
                Show();
            });
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                try
                {
                    Platform.Run(() =>
                    {
                        Execute(line.Trim());
                        Show();
                    });
                }
                catch (Exception ex)
                {
                    Console.WriteLine("? " + ex.Message);
                }
            }
        }

        private static void ShowAlert(AlertArguments alert)
        {
            Console.WriteLine($"** {alert.Title}: {alert.Message} [{alert.Accept}] [{alert.Cancel}]");
            // An alert with only a cancel button is answered false at once, while on a phone it
            // stays open until the user dismisses it.
            if (alert.Accept == null)
            {
                alert.SetResult(false);
            }
            else
            {
                Console.WriteLine($"** answer {alert.Accept} or {alert.Cancel}");
                _question = alert;
            }
        }

        private static void Execute(string line)
        {
            if (_question != null)
            {
                AlertArguments question = _question;
                _question = null;
                question.SetResult(line == question.Accept);
                return;
            }
            string[] words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return;
            }
            switch (words[0])
            {
                case "back":
                    _app.MainPage.Navigation.PopAsync();
                    return;
                case "sleep":
                    _app.SendSleep();
                    return;
                case "resume":
                    _app.SendResume();
                    return;
            }
            Element element = _elements[int.Parse(words[1]) - 1];
            if (!IsEnabled(element))
            {
                Console.WriteLine("? element " + words[1] + " is disabled");
                return;
            }
            switch (words[0])
            {
                case "tap" when element is Button button:
                    button.SendClicked();
                    break;
                case "tap" when element is ToolbarItem item:
                    ((IMenuItemController)item).Activate();
                    break;
                case "tap" when element is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any():
                    view.GestureRecognizers.OfType<TapGestureRecognizer>().First().SendTapped(view);
                    break;
                case "type":
                    ((Entry)element).Text = words.Length > 2 ? words[2] : "";
                    break;
                case "pick":
                    ((Picker)element).SelectedIndex = int.Parse(words[2]);
                    break;
                case "toggle":
                    ((Switch)element).IsToggled = !((Switch)element).IsToggled;
                    break;
                case "hold":
                    PrinodorDevice card = (PrinodorDevice)Ancestors(element).First(e => e is PrinodorDevice);
                    ((MR.Gestures.Grid)card.Content).RaiseLongPressing();
                    break;
                default:
                    Console.WriteLine("? commands: tap N, type N [TEXT], pick N I, toggle N, hold N, back, sleep, resume, quit");
                    break;
            }
        }

        private static IEnumerable<Element> Ancestors(Element element)
        {
            for (; element != null; element = element.Parent)
            {
                yield return element;
            }
        }

        /// <summary>
        /// The elements below this one, in the order the screen shows them (depth first).
        /// </summary>
        private static IEnumerable<Element> Tree(Element element)
        {
            return element.LogicalChildren.SelectMany(child => new[] { child }.Concat(Tree(child)));
        }

        private static bool IsEnabled(Element element)
        {
            return Ancestors(element).OfType<VisualElement>().All(e => e.IsEnabled);
        }

        private static string Describe(Element element)
        {
            switch (element)
            {
                case ToolbarItem item:
                    return $"[{item.Text}]";
                case PrinodorDevice _:
                    return "-------- device --------";
                case Label label:
                    return $"\"{label.Text}\"" + (label.GestureRecognizers.Any() ? " (tap)" : "");
                case Entry entry:
                    return $"entry \"{entry.Text}\" ({entry.Placeholder})";
                case Picker picker:
                    return $"picker {picker.Title}: {picker.SelectedItem}";
                case Switch toggle:
                    return "switch " + (toggle.IsToggled ? "on" : "off");
                case Button button:
                    return $"button {button.Text}";
                default:
                    return null;
            }
        }

        private static void Show()
        {
            Page page = ((NavigationPage)_app.MainPage).CurrentPage;
            page.IsPlatformEnabled = true;
            _elements = page.ToolbarItems.Concat(Tree(page)).Where(e => Describe(e) != null).ToList();
            Console.WriteLine($"==== {page.Title} ====");
            for (int i = 0; i < _elements.Count; i++)
            {
                Console.WriteLine($"{i + 1,3} {Describe(_elements[i])}" + (IsEnabled(_elements[i]) ? "" : " (disabled)"));
            }
        }
    }
}
