/*
 * Builds a fixed-size, borderless modal window that shows upgrade benefits, a three-step offline
 * licensing flow and a row of action buttons, and reports the user's choice through SelectedAction
 * and the dialog result. The constructor assembles the whole visual tree in code.
 * BuildWindowChrome stacks a draggable title bar over BuildContent, which splits the body into a
 * left hero column, a right column of benefit cards and flow steps, and a bottom button bar. Every
 * visible string comes from the injected lookup function by key, and the isPro flag only changes
 * the status text in the bottom bar. Button hover and pressed colours are set by mouse event
 * handlers rather than template triggers. The purchase, import and both close buttons end in
 * CloseDialog, while the copy button keeps the dialog open and uses the machine hash.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace SuperWatchDog.UI.Views {
    /// <summary>
    /// Self-managed Pro upgrade highlight dialog rendered with the SWD visual language.
    /// </summary>
    internal sealed class ProUpgradeDialog : Window {
        /// <summary>
        /// Colour palette held in static fields, so every instance of the dialog shares the same
        /// brush objects. Each brush is created once, when the type is initialized, and reused
        /// wherever that colour appears, so changing a value here recolours every element that
        /// refers to it.
        /// </summary>
        private static readonly Brush TextBrush = new SolidColorBrush(Color.FromRgb(24, 42, 37));
        private static readonly Brush MutedTextBrush = new SolidColorBrush(Color.FromRgb(91, 107, 102));
        private static readonly Brush SubtleTextBrush = new SolidColorBrush(Color.FromRgb(107, 125, 118));
        private static readonly Brush AccentBrush = new SolidColorBrush(Color.FromRgb(31, 183, 101));
        private static readonly Brush AccentDarkBrush = new SolidColorBrush(Color.FromRgb(21, 155, 83));
        private static readonly Brush WindowBorderBrush = new SolidColorBrush(Color.FromRgb(201, 216, 210));
        private static readonly Brush DividerBrush = new SolidColorBrush(Color.FromRgb(217, 228, 223));
        private static readonly Brush CardBorderBrush = new SolidColorBrush(Color.FromRgb(207, 224, 216));
        private static readonly Brush CardBorderSoftBrush = new SolidColorBrush(Color.FromRgb(220, 233, 227));
        private static readonly Brush SoftPanelBrush = new SolidColorBrush(Color.FromRgb(246, 252, 249));
        private static readonly Brush SoftPanelBorderBrush = new SolidColorBrush(Color.FromRgb(224, 241, 232));
        private static readonly Brush IconBackgroundBrush = new SolidColorBrush(Color.FromRgb(234, 248, 241));
        private static readonly Brush IconBackgroundSoftBrush = new SolidColorBrush(Color.FromRgb(238, 248, 243));
        private static readonly Brush BottomBarBackgroundBrush = new SolidColorBrush(Color.FromRgb(252, 254, 253));
        /// <summary>
        /// The three primary-button brushes get darker from normal to hover to pressed;
        /// SetButtonVisual picks one of them for each state.
        /// </summary>
        private static readonly Brush ButtonPrimaryBackgroundBrush = new SolidColorBrush(Color.FromRgb(31, 158, 95));
        private static readonly Brush ButtonPrimaryHoverBrush = new SolidColorBrush(Color.FromRgb(27, 142, 85));
        private static readonly Brush ButtonPrimaryPressedBrush = new SolidColorBrush(Color.FromRgb(23, 122, 73));
        private static readonly Brush ButtonOutlineBorderBrush = new SolidColorBrush(Color.FromRgb(131, 205, 167));
        private static readonly Brush ButtonOutlineHoverBackgroundBrush = new SolidColorBrush(Color.FromRgb(244, 252, 248));
        private static readonly Brush ButtonOutlinePressedBackgroundBrush = new SolidColorBrush(Color.FromRgb(231, 244, 236));
        /// <summary>
        /// The secondary button's resting background is the plain system white brush; only its
        /// hover and pressed states use custom tints.
        /// </summary>
        private static readonly Brush ButtonSecondaryBackgroundBrush = Brushes.White;
        private static readonly Brush ButtonSecondaryHoverBackgroundBrush = new SolidColorBrush(Color.FromRgb(243, 248, 246));
        private static readonly Brush ButtonSecondaryPressedBackgroundBrush = new SolidColorBrush(Color.FromRgb(231, 241, 236));
        private static readonly Brush ButtonSecondaryTextBrush = new SolidColorBrush(Color.FromRgb(64, 82, 76));
        private static readonly Brush ButtonFocusBrush = new SolidColorBrush(Color.FromRgb(127, 201, 164));
        /// <summary>
        /// Kept as a Color rather than a Brush because CreateShadow assigns it to
        /// DropShadowEffect.Color, which takes a colour value.
        /// </summary>
        private static readonly Color ShadowColor = Color.FromRgb(18, 39, 31);

        /// <summary>
        /// Key-to-text lookup called for every label while the constructor builds the tree, so it
        /// must return a string for every key this class asks for; if it throws, construction fails
        /// and no window is produced.
        /// </summary>
        private readonly Func<string, string> _text;
        /// <summary>
        /// Never null after construction, because a null argument is replaced with an empty string;
        /// CopyMachineCode treats empty or whitespace-only text as "no machine code available".
        /// </summary>
        private readonly string           _machineHash;

        /// <summary>
        /// Set just before the dialog closes: PurchaseLicense or ImportLicense when those buttons
        /// are clicked, None from either close button. A window closed any other way leaves it at
        /// the enum's default value.
        /// </summary>
        public ProUpgradeDialogAction SelectedAction { get; private set; }

        /// <summary>
        /// Configures the window, then builds its whole content from the isPro flag. Because that
        /// flag is read only here, changing the licence state later does not update an open dialog.
        /// </summary>
        public ProUpgradeDialog(Window owner, Func<string, string> text, bool isPro, string machineHash) {
            // A null lookup fails at once, before any element asks it for text.
            _text = text ?? throw new ArgumentNullException(nameof(text));
            _machineHash = machineHash ?? string.Empty;

            Owner                  = owner;
            Title                  = Text("ProUpgrade.WindowTitle");
            // Width and height are each pinned by equal minimum and maximum values, so the
            // hard-coded pixel layout below always gets exactly 960 by 612.
            Width                  = 960;
            Height                 = 612;
            MinWidth               = 960;
            MaxWidth               = 960;
            MinHeight              = 612;
            MaxHeight              = 612;
            // Without the system caption, the custom title bar supplies both dragging and a close
            // button.
            WindowStyle            = WindowStyle.None;
            ResizeMode             = ResizeMode.NoResize;
            // Centering uses Owner, which is set a few lines above.
            WindowStartupLocation  = WindowStartupLocation.CenterOwner;
            ShowInTaskbar          = false;
            // The transparent window background leaves the white frame Border built in
            // BuildWindowChrome as the visible surface.
            Background             = Brushes.Transparent;
            FontFamily             = new FontFamily("Microsoft YaHei UI");
            UseLayoutRounding      = true;
            SnapsToDevicePixels    = true;
            // Content is built last, so the window's size and font settings are already in place
            // when the tree is attached.
            Content                = BuildWindowChrome(isPro);
        }

        /// <summary>
        /// Short wrapper so the builders read Text(key) instead of calling the delegate field
        /// directly.
        /// </summary>
        private string Text(string key) {
            return _text(key);
        }

        /// <summary>
        /// Wraps a two-row grid (title bar, then body) in a white frame with a 1-pixel border, and
        /// hands the window and frame to SwdWindowChrome.ApplyFrameless before the frame receives
        /// its child.
        /// </summary>
        private UIElement BuildWindowChrome(bool isPro) {
            Border frame = new Border {
                Background = Brushes.White,
                BorderBrush = WindowBorderBrush,
                BorderThickness = new Thickness(1),
                SnapsToDevicePixels = true
            };
            SwdWindowChrome.ApplyFrameless(this, frame);

            Grid root = new Grid();
            // The fixed 36-pixel title row matches the 36-pixel height of the title close button,
            // so that button fills the row's full height.
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(36) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            UIElement titleBar = CreateTitleBar();
            Grid.SetRow(titleBar, 0);
            root.Children.Add(titleBar);

            UIElement body = BuildContent(isPro);
            Grid.SetRow(body, 1);
            root.Children.Add(body);

            frame.Child = root;
            return frame;
        }

        /// <summary>
        /// Creates the title strip: an icon and title on the left, an invisible drag area filling
        /// the middle, and the close button on the right, with a 1-pixel divider along the bottom
        /// edge.
        /// </summary>
        private UIElement CreateTitleBar() {
            Border titleBar = new Border {
                Background = Brushes.White,
                BorderBrush = DividerBrush,
                BorderThickness = new Thickness(0, 0, 0, 1)
            };

            Grid titleGrid = new Grid();
            // Auto, star, auto columns: the identity block and the close button take only the
            // width they need, and the drag area stretches across whatever remains.
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            StackPanel identity = new StackPanel {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(14, 0, 0, 0)
            };
            identity.Children.Add(new Border {
                Width = 28,
                Height = 28,
                CornerRadius = new CornerRadius(8),
                Background = IconBackgroundSoftBrush,
                BorderBrush = new SolidColorBrush(Color.FromRgb(217, 237, 228)),
                BorderThickness = new Thickness(1),
                Child = CreateTitleIcon()
            });
            // The window title text is fetched a second time for display because the system
            // caption is hidden.
            identity.Children.Add(new TextBlock {
                Text = Text("ProUpgrade.WindowTitle"),
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(23, 59, 52))
            });
            titleGrid.Children.Add(identity);

            // The drag surface needs a non-null (here transparent) background; in WPF an element
            // with no background is not hit-tested, so clicks would pass through and never start a
            // drag.
            Border drag = new Border { Background = Brushes.Transparent };
            drag.MouseLeftButtonDown += TitleBar_OnMouseLeftButtonDown;
            Grid.SetColumn(drag, 1);
            titleGrid.Children.Add(drag);

            Button closeButton = CreateTitleCloseButton();
            Grid.SetColumn(closeButton, 2);
            titleGrid.Children.Add(closeButton);

            titleBar.Child = titleGrid;
            return titleBar;
        }

        /// <summary>
        /// Uses the bundled image at 22 pixels inside the 28-pixel badge when it loads, and
        /// otherwise falls back to an icon-font glyph at size 14.
        /// </summary>
        private UIElement CreateTitleIcon() {
            ImageSource titleImage = TryLoadImage("/Assets/Icons/dog_shield_icon_128.png");
            if (titleImage != null) {
                return new Image {
                    Source = titleImage,
                    Width = 22,
                    Height = 22,
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
            }

            return CreateCenteredIcon("\uE72E", 14);
        }

        /// <summary>
        /// The close button changes its own background and icon colour on hover through handlers,
        /// because CreateTitleBarButtonTemplate adds no triggers of its own.
        /// </summary>
        private Button CreateTitleCloseButton() {
            TextBlock icon = new TextBlock {
                Text = "\uE8BB",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(64, 83, 77)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            Button button = new Button {
                Width = 46,
                Height = 36,
                Padding = new Thickness(0),
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                FocusVisualStyle = null,
                Content = icon,
                Template = CreateTitleBarButtonTemplate()
            };
            // These assignments become visible because the template binds the Border's background
            // to the button's Background property.
            button.MouseEnter += (_, _) => {
                button.Background = new SolidColorBrush(Color.FromRgb(217, 83, 79));
                icon.Foreground = Brushes.White;
            };
            button.MouseLeave += (_, _) => {
                button.Background = Brushes.Transparent;
                icon.Foreground = new SolidColorBrush(Color.FromRgb(64, 83, 77));
            };
            // Behaves the same as the bottom bar's close button: it records None and passes false
            // as the dialog result.
            button.Click += (_, _) => {
                SelectedAction = ProUpgradeDialogAction.None;
                CloseDialog(false);
            };
            // The button shows only a glyph, so it is given a spoken name for screen readers.
            AutomationProperties.SetName(button, Text("ProUpgrade.Close"));
            return button;
        }

        /// <summary>
        /// Minimal template: a rounded Border whose background follows Button.Background, with the
        /// content centered inside it. It has no focus visual and no state triggers.
        /// </summary>
        private static ControlTemplate CreateTitleBarButtonTemplate() {
            ControlTemplate template = new ControlTemplate(typeof(Button));
            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));

            FrameworkElementFactory content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(content);

            template.VisualTree = border;
            return template;
        }

        /// <summary>
        /// WPF's DragMove throws an InvalidOperationException unless the left mouse button is down,
        /// so the call is guarded by the button state.
        /// </summary>
        private void TitleBar_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            if (e.ButtonState == MouseButtonState.Pressed) {
                DragMove();
            }
        }

        /// <summary>
        /// Lays out the body above a 10-pixel gap and the 56-pixel bottom bar. With the 612-pixel
        /// height, the frame's 1-pixel borders, the 36-pixel title row and a margin of 14 above and
        /// below, 612-2-36-28 = 546 pixels remain, and 546-10-56 = 480 pixels are left for the body
        /// row.
        /// </summary>
        private UIElement BuildContent(bool isPro) {
            Grid root = new Grid {
                Margin = new Thickness(20, 14, 20, 14)
            };
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(10) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(56) });

            Grid body = new Grid();
            // The left column is fixed at 368 pixels with a 24-pixel gutter, and the star column
            // gives all remaining width to the right panel.
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(368) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            UIElement leftPanel = CreateLeftPanel();
            Grid.SetColumn(leftPanel, 0);
            body.Children.Add(leftPanel);

            UIElement rightPanel = CreateRightPanel();
            Grid.SetColumn(rightPanel, 2);
            body.Children.Add(rightPanel);

            Grid.SetRow(body, 0);
            root.Children.Add(body);

            UIElement bottomBar = CreateBottomBar(isPro);
            Grid.SetRow(bottomBar, 2);
            root.Children.Add(bottomBar);

            return root;
        }

        /// <summary>
        /// Stacks the intro text, the 284-pixel hero panel and the 44-pixel promise pill with
        /// 10-pixel gaps. The intro row sizes to its content, so only 480-10-284-10-44 = 132 pixels
        /// of the body row are left for it before the stack overflows.
        /// </summary>
        private UIElement CreateLeftPanel() {
            Grid panel = new Grid();
            panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            panel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(10) });
            // This row height equals the fixed 284-pixel height that CreateHeroPanel sets on the
            // panel it returns.
            panel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(284) });
            panel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(10) });
            panel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(44) });
            panel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            StackPanel intro = new StackPanel {
                Orientation = Orientation.Vertical
            };
            // The hero title and its highlight are two separate lines that share size and line
            // height, and only the second uses the accent colour.
            intro.Children.Add(new TextBlock {
                Text = Text("ProUpgrade.Hero.Title"),
                FontSize = 27,
                FontWeight = FontWeights.SemiBold,
                Foreground = TextBrush,
                LineHeight = 33
            });
            intro.Children.Add(new TextBlock {
                Text = Text("ProUpgrade.Hero.Highlight"),
                FontSize = 27,
                FontWeight = FontWeights.SemiBold,
                Foreground = AccentBrush,
                LineHeight = 33
            });
            // The detail paragraph wraps, so its height grows with the text length. Two 33-pixel
            // heading lines plus the 12-pixel margin use 78 of the 132 pixels, which leaves room
            // for two 22-pixel detail lines.
            intro.Children.Add(new TextBlock {
                Text = Text("ProUpgrade.Hero.Detail"),
                Margin = new Thickness(0, 12, 0, 0),
                FontSize = 14,
                LineHeight = 22,
                Foreground = new SolidColorBrush(Color.FromRgb(43, 66, 76)),
                TextWrapping = TextWrapping.Wrap
            });
            Grid.SetRow(intro, 0);
            panel.Children.Add(intro);

            UIElement hero = CreateHeroPanel();
            Grid.SetRow(hero, 2);
            panel.Children.Add(hero);

            UIElement promise = CreatePromisePill();
            Grid.SetRow(promise, 4);
            panel.Children.Add(promise);

            return panel;
        }

        /// <summary>
        /// A fixed 350 by 284 panel: a rounded, softly shadowed background, with either the loaded
        /// illustration or a drawn fallback layered on top in the same grid cell.
        /// </summary>
        private UIElement CreateHeroPanel() {
            Grid panel = new Grid {
                Width = 350,
                Height = 284,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            // The radial gradient runs from the first colour at the centre to the second at the
            // edge, giving a faint green vignette.
            Border background = new Border {
                CornerRadius = new CornerRadius(18),
                Background = new RadialGradientBrush(
                    Color.FromRgb(252, 255, 253),
                    Color.FromRgb(242, 252, 247)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(226, 241, 233)),
                BorderThickness = new Thickness(1),
                Effect = CreateShadow(10, 0.025)
            };
            panel.Children.Add(background);

            // A null result means neither illustration resource could be loaded, and the panel
            // then shows the drawn fallback instead.
            ImageSource heroImage = TryLoadHeroImage();
            if (heroImage != null) {
                panel.Children.Add(new Image {
                    Source = heroImage,
                    Width = 362,
                    Height = 274,
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    SnapsToDevicePixels = true
                });
            }
            else {
                panel.Children.Add(CreateHeroFallback());
            }

            return panel;
        }

        /// <summary>
        /// Tries the first illustration path, and the second only when the first returns null.
        /// </summary>
        private static ImageSource TryLoadHeroImage() {
            return TryLoadImage("/Assets/Illustrations/pro_upgrade_hero_clean.png") ??
                   TryLoadImage("/Assets/Illustrations/pro_upgrade_hero.png");
        }

        /// <summary>
        /// Loads a packaged image from a relative resource URI. Any failure, whether the resource
        /// is missing or the data cannot be decoded, returns null instead of throwing, so callers
        /// only need a null check.
        /// </summary>
        private static ImageSource TryLoadImage(string uriText) {
            try {
                System.Windows.Resources.StreamResourceInfo resource =
                    Application.GetResourceStream(new Uri(uriText, UriKind.Relative));
                // A missing resource can come back as null rather than as an exception; both cases
                // end in null.
                if (resource == null) {
                    return null;
                }

                BitmapImage bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.StreamSource = resource.Stream;
                // OnLoad decodes the whole image during EndInit, so the bitmap no longer reads
                // from the resource stream after this method returns.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                // Freezing makes the bitmap immutable, so it can be shared between elements and
                // read from other threads.
                bitmap.Freeze();
                return bitmap;
            }
            catch {
                // Every exception from resource lookup or decoding is swallowed and reported as
                // "no image".
                return null;
            }
        }

        private UIElement CreateHeroFallback() {
            Grid panel = new Grid {
                Width = 330,
                Height = 250,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            // A corner radius of 98, half the 196-pixel size, turns the square Border into a
            // circle. Its alpha of 55 out of 255 makes the accent about 22% opaque.
            panel.Children.Add(new Border {
                Width = 196,
                Height = 196,
                CornerRadius = new CornerRadius(98),
                Background = new SolidColorBrush(Color.FromArgb(55, 31, 183, 101)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            });

            // The gradient angle of 90 degrees runs the tile's fill from the lighter green at the
            // top to the darker green at the bottom.
            panel.Children.Add(new Border {
                Width = 142,
                Height = 136,
                CornerRadius = new CornerRadius(22),
                Background = new LinearGradientBrush(
                    Color.FromRgb(66, 211, 137),
                    Color.FromRgb(17, 154, 86),
                    90),
                BorderBrush = new SolidColorBrush(Color.FromRgb(97, 222, 160)),
                BorderThickness = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Effect = CreateShadow(18, 0.12),
                Child = new TextBlock {
                    Text = "\uE72E",
                    FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = 54,
                    Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            });

            return panel;
        }

        /// <summary>
        /// Builds a 44-pixel rounded pill with a small icon badge in a 30-pixel column and the
        /// promise text in the remaining width.
        /// </summary>
        private UIElement CreatePromisePill() {
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            Border icon = new Border {
                Width = 22,
                Height = 22,
                CornerRadius = new CornerRadius(7),
                Background = new SolidColorBrush(Color.FromRgb(226, 249, 237)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Child = CreateCenteredIcon("\uE72E", 12)
            };
            grid.Children.Add(icon);

            // The text does not wrap and is cut off with an ellipsis, so a long translation cannot
            // grow past the pill's fixed height.
            TextBlock text = new TextBlock {
                Text = Text("ProUpgrade.Promise"),
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = TextBrush,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(text, 1);
            grid.Children.Add(text);

            return new Border {
                Height = 44,
                Padding = new Thickness(10, 0, 12, 0),
                CornerRadius = new CornerRadius(12),
                Background = SoftPanelBrush,
                BorderBrush = SoftPanelBorderBrush,
                BorderThickness = new Thickness(1),
                Child = grid
            };
        }

        /// <summary>
        /// Places the benefits grid in a 298-pixel row and the 150-pixel flow panel below it after
        /// a 12-pixel gap. Together 298+12+150 = 460 of the 480 body pixels are used, and the star
        /// row takes the remaining 20.
        /// </summary>
        private UIElement CreateRightPanel() {
            Grid panel = new Grid();
            panel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(298) });
            panel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(12) });
            panel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(150) });
            panel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            UIElement benefits = CreateBenefitsGrid();
            Grid.SetRow(benefits, 0);
            panel.Children.Add(benefits);

            UIElement flow = CreateOfflineFlow();
            Grid.SetRow(flow, 2);
            panel.Children.Add(flow);

            return panel;
        }

        /// <summary>
        /// Two equal star columns around a 10-pixel gap, and rows of 96+10+96+10+86 = 298 pixels,
        /// which exactly fills the 298-pixel row CreateRightPanel gives it.
        /// </summary>
        private UIElement CreateBenefitsGrid() {
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(96) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(10) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(96) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(10) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(86) });

            AddBenefitCard(grid, 0, 0, 1, "ProUpgrade.Benefit.MultiVault.Title", "ProUpgrade.Benefit.MultiVault.Detail", "\uE8B7", false);
            // This card alone passes isTextIcon true, so its badge shows the literal letters in
            // bold instead of a glyph from the icon font.
            AddBenefitCard(grid, 0, 2, 1, "ProUpgrade.Benefit.Capacity.Title", "ProUpgrade.Benefit.Capacity.Detail", "GB", true);
            AddBenefitCard(grid, 2, 0, 1, "ProUpgrade.Benefit.AdvancedTrigger.Title", "ProUpgrade.Benefit.AdvancedTrigger.Detail", "\uE7C1", false);
            AddBenefitCard(grid, 2, 2, 1, "ProUpgrade.Benefit.PresenceGesture.Title", "ProUpgrade.Benefit.PresenceGesture.Detail", "\uE726", false);
            // The last card starts at column 0 with a span of 3, so it covers both star columns
            // and the gap between them to make one full-width card.
            AddBenefitCard(grid, 4, 0, 3, "ProUpgrade.Benefit.AdvancedAction.Title", "ProUpgrade.Benefit.AdvancedAction.Detail", "\uE72E", false);

            return grid;
        }

        /// <summary>
        /// Looks up the card's title and detail text by key, builds the card and places it in the
        /// given cell.
        /// </summary>
        private void AddBenefitCard(Grid grid, int row, int column, int columnSpan, string titleKey, string detailKey, string icon, bool isTextIcon) {
            UIElement card = CreateBenefitCard(Text(titleKey), Text(detailKey), icon, isTextIcon);
            Grid.SetRow(card, row);
            Grid.SetColumn(card, column);
            // A span is set only when it is larger than one, since a span of one is already the
            // grid's default.
            if (columnSpan > 1) {
                Grid.SetColumnSpan(card, columnSpan);
            }

            grid.Children.Add(card);
        }

        /// <summary>
        /// Builds one card: a 44-pixel icon badge in a 58-pixel column, then a title and a wrapping
        /// detail line, inside a padded white border with a light shadow.
        /// </summary>
        private UIElement CreateBenefitCard(string title, string detail, string icon, bool isTextIcon) {
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(58) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // isTextIcon decides whether the icon string is drawn as bold plain text in the accent
            // colour or passed to CreateCenteredIcon as an icon-font glyph.
            Border iconBadge = new Border {
                Width = 44,
                Height = 44,
                CornerRadius = new CornerRadius(20),
                Background = IconBackgroundBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Child = isTextIcon
                    ? new TextBlock {
                        Text = icon,
                        FontSize = 15,
                        FontWeight = FontWeights.Bold,
                        Foreground = AccentBrush,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                    : CreateCenteredIcon(icon, 20)
            };
            grid.Children.Add(iconBadge);

            // The negative top margin raises the text block by one pixel so it sits level with the
            // badge.
            StackPanel text = new StackPanel {
                Margin = new Thickness(0, -1, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(text, 1);
            // The title stays on one line and is cut off with an ellipsis, while the detail below
            // wraps. The card's height is set by the grid row it sits in, not by its text.
            text.Children.Add(new TextBlock {
                Text = title,
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Foreground = TextBrush,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap
            });
            text.Children.Add(new TextBlock {
                Text = detail,
                Margin = new Thickness(0, 5, 0, 0),
                FontSize = 12,
                LineHeight = 18,
                Foreground = SubtleTextBrush,
                TextWrapping = TextWrapping.Wrap
            });
            grid.Children.Add(text);

            return new Border {
                Padding = new Thickness(12, 10, 12, 10),
                CornerRadius = new CornerRadius(13),
                Background = Brushes.White,
                BorderBrush = CardBorderSoftBrush,
                BorderThickness = new Thickness(1),
                Effect = CreateShadow(8, 0.025),
                Child = grid
            };
        }

        /// <summary>
        /// Builds the "offline flow" panel: a header row of 30 pixels, then a 96-pixel row of three
        /// numbered steps joined by faded connector lines.
        /// </summary>
        private UIElement CreateOfflineFlow() {
            Grid grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(30) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(96) });

            StackPanel header = new StackPanel {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            header.Children.Add(new Border {
                Width = 20,
                Height = 20,
                CornerRadius = new CornerRadius(7),
                Background = IconBackgroundSoftBrush,
                Child = CreateCenteredIcon("\uE72E", 11)
            });
            header.Children.Add(new TextBlock {
                Text = Text("ProUpgrade.Flow.Title"),
                Margin = new Thickness(8, 0, 0, 0),
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Foreground = AccentDarkBrush,
                VerticalAlignment = VerticalAlignment.Center
            });
            grid.Children.Add(header);

            Grid steps = new Grid {
                Margin = new Thickness(2, 7, 2, 0)
            };
            Grid.SetRow(steps, 1);
            // Steps sit in the three star columns and connectors in the two fixed 54-pixel columns
            // between them, so the steps share the remaining width equally.
            steps.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            steps.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(54) });
            steps.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            steps.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(54) });
            steps.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            AddFlowStep(steps, 0, "1", "ProUpgrade.Flow.Copy.Title", "ProUpgrade.Flow.Copy.Detail");
            AddConnector(steps, 1);
            AddFlowStep(steps, 2, "2", "ProUpgrade.Flow.GetLicense.Title", "ProUpgrade.Flow.GetLicense.Detail");
            AddConnector(steps, 3);
            AddFlowStep(steps, 4, "3", "ProUpgrade.Flow.Import.Title", "ProUpgrade.Flow.Import.Detail");

            grid.Children.Add(steps);

            // The fixed height of 150 holds the inner rows: 30+96 = 126, plus 20 for top and
            // bottom padding and 2 for the border, gives 148.
            return new Border {
                Height = 150,
                Padding = new Thickness(14, 10, 14, 10),
                CornerRadius = new CornerRadius(14),
                Background = SoftPanelBrush,
                BorderBrush = SoftPanelBorderBrush,
                BorderThickness = new Thickness(1),
                Child = grid
            };
        }

        /// <summary>
        /// Adds one step to the given column: a 26-pixel accent circle holding the step number,
        /// then a title and a detail line, all centered.
        /// </summary>
        private void AddFlowStep(Grid steps, int column, string number, string titleKey, string detailKey) {
            StackPanel panel = new StackPanel {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top
            };
            panel.Children.Add(new Border {
                Width = 26,
                Height = 26,
                CornerRadius = new CornerRadius(13),
                Background = AccentBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                Child = new TextBlock {
                    Text = number,
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            });
            // Titles and details are kept on a single line, so each step keeps the same three-line
            // shape whatever the text length.
            panel.Children.Add(new TextBlock {
                Text = Text(titleKey),
                Margin = new Thickness(0, 8, 0, 0),
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = TextBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextWrapping = TextWrapping.NoWrap
            });
            panel.Children.Add(new TextBlock {
                Text = Text(detailKey),
                Margin = new Thickness(0, 4, 0, 0),
                FontSize = 12,
                Foreground = SubtleTextBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextWrapping = TextWrapping.NoWrap
            });
            Grid.SetColumn(panel, column);
            steps.Children.Add(panel);
        }

        /// <summary>
        /// Draws a 1-pixel horizontal line across a connector column. Its gradient fades from
        /// transparent at both ends to an alpha of 150 in the middle.
        /// </summary>
        private void AddConnector(Grid steps, int column) {
            // The top margin of 13 is half of the 26-pixel step circle, so the line lines up with
            // the circles' vertical centres.
            Border connector = new Border {
                Height = 1,
                Margin = new Thickness(0, 13, 0, 0),
                Background = new LinearGradientBrush {
                    StartPoint = new Point(0, 0.5),
                    EndPoint = new Point(1, 0.5),
                    GradientStops = new GradientStopCollection {
                        new GradientStop(Color.FromArgb(0, 167, 216, 191), 0),
                        new GradientStop(Color.FromArgb(150, 167, 216, 191), 0.5),
                        new GradientStop(Color.FromArgb(0, 167, 216, 191), 1)
                    }
                },
                VerticalAlignment = VerticalAlignment.Top
            };
            Grid.SetColumn(connector, column);
            steps.Children.Add(connector);
        }

        /// <summary>
        /// Fixed columns of 144, 10, 204, 10, 174, 16 and 80 pixels (638 in total) hold the buttons
        /// and their gaps, and the leading star column gives the status block whatever width is
        /// left. Each button is given the same width as its column.
        /// </summary>
        private UIElement CreateBottomBar(bool isPro) {
            Grid barGrid = new Grid();
            barGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            barGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(144) });
            barGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            barGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(204) });
            barGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            barGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(174) });
            barGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            barGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });

            UIElement status = CreateStatusBlock(isPro);
            Grid.SetColumn(status, 0);
            barGrid.Children.Add(status);

            // The style-key strings here are not looked up as resources; SetButtonVisual compares
            // them to choose colours.
            Button copyButton = CreateButton(Text("ProUpgrade.CopyMachineCode"), "SwdButtonAccentOutlineStyle", 144);
            // Copying does not close the dialog or change SelectedAction; it only shows a message
            // about the result.
            copyButton.Click += (_, _) => CopyMachineCode();
            Grid.SetColumn(copyButton, 1);
            barGrid.Children.Add(copyButton);

            Button purchaseButton = CreateButton(Text("ProUpgrade.Purchase.Button"), "SwdButtonPrimaryStyle", 204);
            // Purchase and import both record their action and pass true as the dialog result, so
            // a caller can tell them apart from the close buttons, which pass false.
            purchaseButton.Click += (_, _) => {
                SelectedAction = ProUpgradeDialogAction.PurchaseLicense;
                CloseDialog(true);
            };
            Grid.SetColumn(purchaseButton, 3);
            barGrid.Children.Add(purchaseButton);

            Button importButton = CreateButton(Text("ProUpgrade.Import.Button"), "SwdButtonSecondaryStyle", 174);
            importButton.Click += (_, _) => {
                SelectedAction = ProUpgradeDialogAction.ImportLicense;
                CloseDialog(true);
            };
            Grid.SetColumn(importButton, 5);
            barGrid.Children.Add(importButton);

            Button closeButton = CreateButton(Text("ProUpgrade.Close"), "SwdButtonSecondaryStyle", 80);
            closeButton.Click += (_, _) => {
                SelectedAction = ProUpgradeDialogAction.None;
                CloseDialog(false);
            };
            Grid.SetColumn(closeButton, 7);
            barGrid.Children.Add(closeButton);

            return new Border {
                Height = 56,
                Padding = new Thickness(14, 0, 12, 0),
                CornerRadius = new CornerRadius(13),
                Background = BottomBarBackgroundBrush,
                BorderBrush = CardBorderBrush,
                BorderThickness = new Thickness(1),
                Child = barGrid
            };
        }

        /// <summary>
        /// Shows an icon badge followed by the Pro or Free status text, chosen by the isPro flag
        /// passed down from the constructor.
        /// </summary>
        private UIElement CreateStatusBlock(bool isPro) {
            StackPanel panel = new StackPanel {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            panel.Children.Add(new Border {
                Width = 30,
                Height = 30,
                CornerRadius = new CornerRadius(10),
                Background = IconBackgroundSoftBrush,
                Child = CreateCenteredIcon("\uE72E", 13)
            });
            panel.Children.Add(new TextBlock {
                Text = isPro ? Text("ProUpgrade.Status.Pro") : Text("ProUpgrade.Status.Free"),
                Margin = new Thickness(10, 0, 0, 0),
                FontSize = 14,
                FontWeight = FontWeights.Medium,
                Foreground = TextBrush,
                VerticalAlignment = VerticalAlignment.Center
            });
            return panel;
        }

        /// <summary>
        /// Builds a fixed-size action button with the custom template, then drives its colours from
        /// mouse and enabled-state events. Setting MinWidth to the same value as Width keeps the
        /// button from shrinking below the width of its column.
        /// </summary>
        private Button CreateButton(string text, string styleKey, double width) {
            Button button = new Button {
                Content = text,
                Width = width,
                Height = 38,
                MinWidth = width,
                Padding = new Thickness(12, 0, 12, 0),
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                BorderThickness = new Thickness(1),
                FocusVisualStyle = null,
                Cursor = System.Windows.Input.Cursors.Hand,
                Template = CreateDialogButtonTemplate()
            };
            // Applies the resting colours before any events fire, so the button is styled from the
            // start.
            SetButtonVisual(button, styleKey, false, false);
            button.MouseEnter += (_, _) => SetButtonVisual(button, styleKey, true, false);
            button.MouseLeave += (_, _) => SetButtonVisual(button, styleKey, false, false);
            // Preview events are used so the pressed colours are applied before the button's own
            // click handling. On release, the button returns to hover or resting colours depending
            // on whether the pointer is still over it.
            button.PreviewMouseLeftButtonDown += (_, _) => SetButtonVisual(button, styleKey, true, true);
            button.PreviewMouseLeftButtonUp += (_, _) => SetButtonVisual(button, styleKey, button.IsMouseOver, false);
            // Turning the button off dims it to 72% opacity and resets the colours, so it does not
            // stay stuck in a hover or pressed state.
            button.IsEnabledChanged += (_, _) => {
                button.Opacity = button.IsEnabled ? 1 : 0.72;
                SetButtonVisual(button, styleKey, false, false);
            };
            // The visible label doubles as the accessible name for screen readers.
            AutomationProperties.SetName(button, text);
            return button;
        }

        /// <summary>
        /// Sets background, border and text colours for one of three looks chosen by style key.
        /// Pressed takes priority over hover, and hover over the resting state. Any key other than
        /// the primary or accent-outline strings gets the secondary look.
        /// </summary>
        private static void SetButtonVisual(Button button, string styleKey, bool isHover, bool isPressed) {
            if (styleKey == "SwdButtonPrimaryStyle") {
                button.Background = isPressed
                    ? ButtonPrimaryPressedBrush
                    : isHover
                        ? ButtonPrimaryHoverBrush
                        : ButtonPrimaryBackgroundBrush;
                // The primary button's border takes the same brush as its background, so its
                // outline blends into the fill in every state.
                button.BorderBrush = button.Background;
                button.Foreground = Brushes.White;
                return;
            }

            if (styleKey == "SwdButtonAccentOutlineStyle") {
                button.Background = isPressed
                    ? ButtonOutlinePressedBackgroundBrush
                    : isHover
                        ? ButtonOutlineHoverBackgroundBrush
                        : Brushes.White;
                button.BorderBrush = ButtonOutlineBorderBrush;
                button.Foreground = AccentDarkBrush;
                return;
            }

            // Fallthrough branch for the secondary look, which the import and close buttons use.
            button.Background = isPressed
                ? ButtonSecondaryPressedBackgroundBrush
                : isHover
                    ? ButtonSecondaryHoverBackgroundBrush
                    : ButtonSecondaryBackgroundBrush;
            button.BorderBrush = DividerBrush;
            button.Foreground = ButtonSecondaryTextBrush;
        }

        /// <summary>
        /// Button template: a rounded "Chrome" Border whose background, border brush and thickness
        /// follow the button's own properties, holding a hidden focus ring and the content
        /// presenter in one grid cell.
        /// </summary>
        private static ControlTemplate CreateDialogButtonTemplate() {
            ControlTemplate template = new ControlTemplate(typeof(Button));

            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
            // The trigger setters below find their targets by these names, so "Chrome" and
            // "FocusRing" must match the strings used in those setters.
            border.Name = "Chrome";
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Button.BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Button.BorderThicknessProperty));
            border.SetValue(Border.SnapsToDevicePixelsProperty, true);

            FrameworkElementFactory content = new FrameworkElementFactory(typeof(Grid));

            FrameworkElementFactory focusRing = new FrameworkElementFactory(typeof(Border));
            focusRing.Name = "FocusRing";
            // A margin of -1 pushes the ring one pixel outward, and its corner radius of 9 (one
            // more than the chrome's 8) keeps the curves parallel.
            focusRing.SetValue(FrameworkElement.MarginProperty, new Thickness(-1));
            focusRing.SetValue(Border.BorderBrushProperty, ButtonFocusBrush);
            focusRing.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            focusRing.SetValue(Border.CornerRadiusProperty, new CornerRadius(9));
            // The ring exists from the start but stays invisible until the keyboard-focus trigger
            // sets its opacity to 1.
            focusRing.SetValue(UIElement.OpacityProperty, 0d);
            content.AppendChild(focusRing);

            FrameworkElementFactory presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            // The presenter's margin is bound to Button.Padding, so the 12-pixel left and right
            // padding set in CreateButton insets the label.
            presenter.SetValue(FrameworkElement.MarginProperty, new TemplateBindingExtension(Button.PaddingProperty));
            presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, new TemplateBindingExtension(Button.HorizontalContentAlignmentProperty));
            presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, new TemplateBindingExtension(Button.VerticalContentAlignmentProperty));
            // With access keys recognised, an underscore in a label marks a keyboard shortcut
            // letter instead of being drawn as text.
            presenter.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);
            content.AppendChild(presenter);

            border.AppendChild(content);
            template.VisualTree = border;

            // Shows the focus ring while the button has keyboard focus, since the button's
            // FocusVisualStyle is set to null.
            Trigger focusTrigger = new Trigger {
                Property = UIElement.IsKeyboardFocusedProperty,
                Value = true
            };
            focusTrigger.Setters.Add(new Setter(UIElement.OpacityProperty, 1d, "FocusRing"));
            template.Triggers.Add(focusTrigger);

            Trigger disabledTrigger = new Trigger {
                Property = UIElement.IsEnabledProperty,
                Value = false
            };
            // The disabled trigger dims the chrome element, separately from the opacity that
            // CreateButton's IsEnabledChanged handler sets on the button itself.
            disabledTrigger.Setters.Add(new Setter(UIElement.OpacityProperty, 0.72d, "Chrome"));
            template.Triggers.Add(disabledTrigger);

            return template;
        }

        /// <summary>
        /// Returns a new, centered accent-coloured glyph from the icon font on every call, because
        /// a WPF element can have only one parent and each badge needs its own instance.
        /// </summary>
        private static TextBlock CreateCenteredIcon(string glyph, double fontSize) {
            return new TextBlock {
                Text = glyph,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = fontSize,
                FontWeight = FontWeights.SemiBold,
                Foreground = AccentBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>
        /// A direction of 270 degrees with a depth of 1 offsets the shadow one pixel straight down;
        /// callers pass small blur and opacity values to keep it subtle.
        /// </summary>
        private static DropShadowEffect CreateShadow(double blurRadius, double opacity) {
            return new DropShadowEffect {
                BlurRadius = blurRadius,
                ShadowDepth = 1,
                Direction = 270,
                Color = ShadowColor,
                Opacity = opacity
            };
        }

        /// <summary>
        /// Copies the machine hash to the clipboard and reports the outcome in a message box owned
        /// by this dialog. An empty or whitespace-only hash shows a warning and leaves the
        /// clipboard untouched.
        /// </summary>
        private void CopyMachineCode() {
            if (string.IsNullOrWhiteSpace(_machineHash)) {
                SwdMessageDialog.Show(this, Text("ProUpgrade.MachineCode.Missing"), Text("ProUpgrade.CopyMachineCode"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Clipboard access can throw, for example while another process holds the clipboard,
            // so every exception becomes a "copy failed" warning instead of escaping the click
            // handler.
            try {
                Clipboard.SetText(_machineHash);
                SwdMessageDialog.Show(this, Text("ProUpgrade.MachineCode.Copied"), Text("ProUpgrade.CopyMachineCode"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch {
                SwdMessageDialog.Show(this, Text("ProUpgrade.MachineCode.CopyFailed"), Text("ProUpgrade.CopyMachineCode"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Closes the dialog with the given result. The nullable parameter matches the type of
        /// WPF's Window.DialogResult property.
        /// </summary>
        private void CloseDialog(bool? dialogResult) {
            try {
                // Setting DialogResult closes a window shown with ShowDialog. WPF throws
                // InvalidOperationException when the window was not opened that way.
                DialogResult = dialogResult;
            }
            catch (InvalidOperationException) {
                // For a window shown without ShowDialog, it is closed directly; SelectedAction has
                // already been set, so the choice is kept.
                Close();
            }
        }
    }
}
