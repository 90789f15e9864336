/*
 * Builds the main window's whole visual tree and style set in code, with no XAML.
 * InitializeComponent sets the window properties, adds the styles, and asks BuildRoot for the
 * content. BuildRoot assembles a header, a 2×2 grid of four conversion cards, and a hidden
 * dashboard. The dashboard is split between BuildDashboardHeader, BuildActionArea, a progress
 * strip and a scrollable track grid. Every element that code or styles refer to passes through
 * Named, which sets its Name, registers it in one shared NameScope and returns it so it can be
 * stored in the matching field. Most captions come from resource keys through BindResource, and
 * many panels start hidden, waiting for code to reveal them.
 */
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Controls;

using SacdForge.Core;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.Versioning;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Input;
using Avalonia.Layout;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Presenters;
using Avalonia.Data.Converters;
using Avalonia.Platform;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Transformation;
using Avalonia.Controls.Shapes;
using Avalonia;
using Avalonia.Threading;
using Avalonia.Platform.Storage;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Styling;

namespace SacdForge.GUI
{
    [SupportedOSPlatform("windows")]
    public partial class MainWindow : Window
    {
        /// <summary>
        /// All of these fields start as null! and are assigned only while InitializeComponent runs,
        /// so reading one before that call returns null. Each is set from the return value of
        /// Named, so the field and the registered name refer to the same instance.
        /// </summary>
        internal Button BtnDonate = null!;
        internal Button BtnHomePlayback = null!;
        internal Button BtnGlobalNav = null!;
        internal UniformGrid CardMatrix = null!;
        internal Border CardIsoToDsf = null!;
        internal Border CardIsoToFlac = null!;
        internal Border CardDsfToFlac = null!;
        internal Border CardDffToDsf = null!;
        internal Border DashboardPanel = null!;
        internal TextBlock TxtStatus = null!;
        internal TextBlock TxtFileInfo = null!;
        internal TextBlock TxtOutputDir = null!;
        internal Button BtnChangeDir = null!;
        internal Button BtnOpenOutputDir = null!;
        internal Border VisualizerCard = null!;
        internal UniformGrid SpectrumGrid = null!;
        internal TextBlock TxtPlaybackTime = null!;
        internal Grid VinylCard = null!;
        internal Arc ArcProgress = null!;
        internal Border ActionSelectionArea = null!;
        internal StackPanel PanelIsoActions = null!;
        internal Button BtnExtractStereo = null!;
        internal Button BtnExtractMulti = null!;
        internal Button BtnExtractAll = null!;
        internal StackPanel PanelFileActions = null!;
        internal Button BtnConvertFlac = null!;
        internal Button BtnConvertDff = null!;
        internal StackPanel ProgressArea = null!;
        internal ProgressBar MasterProgress = null!;
        internal TextBlock TxtProgressDetail = null!;
        internal UniformGrid TrackGrid = null!;
        internal Border MulticolorBar = null!;

        /// <summary>
        /// The order matters: styles are added before the content is built, and the name scope is
        /// attached to the window and completed only after BuildRoot has returned. Avalonia's
        /// NameScope refuses further registrations once Complete has been called, so every Named
        /// call must happen inside BuildRoot. AssetLoader.Open throws if the avares icon path does
        /// not resolve, which would abort construction. ExtendClientAreaToDecorationsHint lets the
        /// content extend into the title-bar area.
        /// </summary>
        private void InitializeComponent()
        {
            var nameScope = new NameScope();

            Title = "SacdForge Ultra";
            Width = 1280;
            Height = 850;
            Background = Hex("#121212");
            DragDrop.SetAllowDrop(this, true);
            ExtendClientAreaToDecorationsHint = true;
            Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://SacdForge.GUI/Assets/logo.ico")));
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            BuildStyles();
            Content = BuildRoot(nameScope);

            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// Parses a hex colour into an immutable brush. Color.Parse throws on a malformed string,
        /// so a typo in any colour literal here fails at window construction. Eight-digit values
        /// carry alpha first: "#00FFFFFF" has alpha 00 and is fully transparent.
        /// </summary>
        private static IBrush Hex(string color) => new ImmutableSolidColorBrush(Color.Parse(color));

        /// <summary>
        /// Returns a new Cursor instance on each call, so every element gets its own hand cursor
        /// object.
        /// </summary>
        private static Cursor HandCursor() => new Cursor(StandardCursorType.Hand);

        /// <summary>
        /// Setting Name matters beyond lookup, because several style selectors below match by Name
        /// (for example BtnGlobalNav, BtnChangeDir, BtnDonate and the extract and convert buttons).
        /// Renaming an element here silently drops those styles. Registering the same name twice in
        /// one scope throws.
        /// </summary>
        private static T Named<T>(INameScope scope, T element, string name) where T : StyledElement
        {
            element.Name = name;
            scope.Register(name, element);
            return element;
        }

        /// <summary>
        /// Binds the property to the resource lookup for the key, so the value follows the resource
        /// as it changes. That lets a resource dictionary swap update every caption without
        /// touching these elements. The lookup resolves through the element's ancestors, so the
        /// value appears once the element is attached to the tree.
        /// </summary>
        private static void BindResource(StyledElement target, AvaloniaProperty property, string key)
        {
            target.Bind(property, target.GetResourceObservable(key));
        }

        /// <summary>
        /// Builds an endless opacity animation from `from` up to 1. With Alternate playback each
        /// iteration runs one way: Pulse(2 s, 0.5) fades 0.5 → 1 over 2 s, then 1 → 0.5 over the
        /// next 2 s, a 4 s full cycle. A null easing leaves the Animation's default easing in
        /// place.
        /// </summary>
        private static Animation Pulse(TimeSpan duration, double from, Easing? easing)
        {
            var animation = new Animation
            {
                IterationCount = IterationCount.Infinite,
                PlaybackDirection = PlaybackDirection.Alternate,
                Duration = duration,
                Children =
                {
                    new KeyFrame { Cue = new Cue(0d), Setters = { new Setter(Visual.OpacityProperty, from) } },
                    new KeyFrame { Cue = new Cue(1d), Setters = { new Setter(Visual.OpacityProperty, 1d) } }
                }
            };
            if (easing != null)
                animation.Easing = easing;
            return animation;
        }

        /// <summary>
        /// Styles are added in order, and where two matching styles set the same property, the one
        /// added later wins. So name-specific styles placed after the shared AmberAction style
        /// override its background. Styles using the ":pointerover" class apply only while the
        /// pointer is over the element.
        /// </summary>
        private void BuildStyles()
        {
            // Shared look for the four conversion cards and the dashboard. The shadow animation
            // runs 4 s from no glow to a translucent gold glow, then back, because playback
            // alternates. The transitions make the hover border colour and the scale change ease
            // over 200 ms instead of snapping.
            Styles.Add(new Style(x => x.OfType<Border>().Class("HiFiCard"))
            {
                Animations =
                {
                    new Animation
                    {
                        Easing = new SineEaseInOut(),
                        IterationCount = IterationCount.Infinite,
                        PlaybackDirection = PlaybackDirection.Alternate,
                        Duration = TimeSpan.FromSeconds(4),
                        Children =
                        {
                            new KeyFrame { KeyTime = TimeSpan.Zero, Setters = { new Setter(Border.BoxShadowProperty, BoxShadows.Parse("0 10 40 0 #00000000")) } },
                            new KeyFrame { KeyTime = TimeSpan.FromSeconds(4), Setters = { new Setter(Border.BoxShadowProperty, BoxShadows.Parse("0 0 50 5 #33D4AF37")) } }
                        }
                    }
                },
                Setters =
                {
                    new Setter(Border.BackgroundProperty, Hex("#1A1A1A")),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(24)),
                    new Setter(Border.BorderBrushProperty, Hex("#2A2A2A")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(2)),
                    new Setter(Layoutable.MarginProperty, new Thickness(30)),
                    new Setter(Animatable.TransitionsProperty, new Transitions
                    {
                        new BrushTransition { Property = Border.BorderBrushProperty, Duration = TimeSpan.FromMilliseconds(200) },
                        new TransformOperationsTransition { Property = Visual.RenderTransformProperty, Duration = TimeSpan.FromMilliseconds(200) }
                    })
                }
            });

            // Hover state for HiFiCard borders. The RenderTransform value is a
            // TransformOperations, the type the TransformOperationsTransition above animates, so
            // the 1.02 scale grows smoothly.
            Styles.Add(new Style(x => x.OfType<Border>().Class("HiFiCard").Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(Border.BorderBrushProperty, Hex("#D4AF37")),
                    new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("scale(1.02)"))
                }
            });

            // Gold, bold, rounded look shared by buttons tagged AmberAction and by two buttons
            // matched by name. Local values set on a button, such as BtnGlobalNav's own Background
            // and CornerRadius, take precedence over these setters.
            Styles.Add(new Style(x => Selectors.Or(
                x.OfType<Button>().Class("AmberAction"),
                x.OfType<Button>().Name("BtnGlobalNav"),
                x.OfType<Button>().Name("BtnChangeDir")))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Hex("#D4AF37")),
                    new Setter(TemplatedControl.ForegroundProperty, Hex("#1A1A1A")),
                    new Setter(TemplatedControl.FontWeightProperty, FontWeight.Bold),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(18))
                }
            });

            // The hover colours target the ContentPresenter inside each button's template rather
            // than the Button itself. A style on the button's Background would not reach what the
            // template paints while hovered.
            Styles.Add(new Style(x => Selectors.Or(
                x.OfType<Button>().Class("AmberAction").Class(":pointerover").Template().OfType<ContentPresenter>(),
                x.OfType<Button>().Name("BtnGlobalNav").Class(":pointerover").Template().OfType<ContentPresenter>(),
                x.OfType<Button>().Name("BtnChangeDir").Class(":pointerover").Template().OfType<ContentPresenter>()))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, Hex("#FFD700")),
                    new Setter(ContentPresenter.ForegroundProperty, Hex("#111111"))
                }
            });

            // The donate button grows to 1.08 and dims to 0.9 while hovered. Only the scale has a
            // transition (next style), so the opacity change is immediate.
            Styles.Add(new Style(x => x.OfType<Button>().Name("BtnDonate").Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("scale(1.08)")),
                    new Setter(Visual.OpacityProperty, 0.9)
                }
            });

            Styles.Add(new Style(x => x.OfType<Button>().Name("BtnDonate"))
            {
                Setters =
                {
                    new Setter(Animatable.TransitionsProperty, new Transitions
                    {
                        new TransformOperationsTransition { Property = Visual.RenderTransformProperty, Duration = TimeSpan.FromMilliseconds(200) }
                    })
                }
            });

            // Distinct base colours for the three extract buttons. The shared style further down
            // adds the text, font, padding and cursor they have in common.
            Styles.Add(new Style(x => x.OfType<Button>().Name("BtnExtractStereo"))
            {
                Setters = { new Setter(TemplatedControl.BackgroundProperty, Hex("#1E88E5")) }
            });
            Styles.Add(new Style(x => x.OfType<Button>().Name("BtnExtractMulti"))
            {
                Setters = { new Setter(TemplatedControl.BackgroundProperty, Hex("#8E24AA")) }
            });
            Styles.Add(new Style(x => x.OfType<Button>().Name("BtnExtractAll"))
            {
                Setters = { new Setter(TemplatedControl.BackgroundProperty, Hex("#D84315")) }
            });

            Styles.Add(new Style(x => Selectors.Or(
                x.OfType<Button>().Name("BtnExtractStereo"),
                x.OfType<Button>().Name("BtnExtractMulti"),
                x.OfType<Button>().Name("BtnExtractAll")))
            {
                Setters =
                {
                    new Setter(TemplatedControl.ForegroundProperty, Hex("#FFFFFF")),
                    new Setter(TemplatedControl.FontSizeProperty, 18d),
                    new Setter(TemplatedControl.FontWeightProperty, FontWeight.Bold),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(20, 10)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(10)),
                    new Setter(InputElement.CursorProperty, HandCursor())
                }
            });

            // Hover colours for each extract button, again set on the template's ContentPresenter.
            Styles.Add(new Style(x => x.OfType<Button>().Name("BtnExtractStereo").Class(":pointerover").Template().OfType<ContentPresenter>())
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, Hex("#64B5F6")),
                    new Setter(ContentPresenter.ForegroundProperty, Hex("#FFFFFF"))
                }
            });
            Styles.Add(new Style(x => x.OfType<Button>().Name("BtnExtractMulti").Class(":pointerover").Template().OfType<ContentPresenter>())
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, Hex("#CE93D8")),
                    new Setter(ContentPresenter.ForegroundProperty, Hex("#FFFFFF"))
                }
            });
            Styles.Add(new Style(x => x.OfType<Button>().Name("BtnExtractAll").Class(":pointerover").Template().OfType<ContentPresenter>())
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, Hex("#FF8A65")),
                    new Setter(ContentPresenter.ForegroundProperty, Hex("#FFFFFF"))
                }
            });

            // `IsProcessing` is a class added and removed in code elsewhere. It turns the
            // template's `ContentPresenter` red, and the next style pulses the whole button's opacity
            // between 0.6 and 1 once per second.
            Styles.Add(new Style(x => x.OfType<Button>().Class("IsProcessing").Template().OfType<ContentPresenter>())
            {
                Setters = { new Setter(ContentPresenter.BackgroundProperty, Hex("#B71C1C")) }
            });
            // Because this style sits after the extract-button styles, its pulse applies to any
            // button carrying the IsProcessing class, including those.
            Styles.Add(new Style(x => x.OfType<Button>().Class("IsProcessing"))
            {
                Animations = { Pulse(TimeSpan.FromSeconds(1), 0.6, null) }
            });

            // BtnConvertFlac also carries the AmberAction class. This later name style therefore
            // replaces the amber background with green, and its hover style below replaces the
            // amber hover background. The amber hover foreground still applies because these
            // styles do not set one.
            Styles.Add(new Style(x => x.OfType<Button>().Name("BtnConvertFlac"))
            {
                Setters = { new Setter(TemplatedControl.BackgroundProperty, Hex("#4CAF50")) }
            });
            Styles.Add(new Style(x => x.OfType<Button>().Name("BtnConvertFlac").Class(":pointerover").Template().OfType<ContentPresenter>())
            {
                Setters = { new Setter(ContentPresenter.BackgroundProperty, Hex("#81C784")) }
            });
            Styles.Add(new Style(x => x.OfType<Button>().Name("BtnConvertDff"))
            {
                Setters = { new Setter(TemplatedControl.BackgroundProperty, Hex("#FF9800")) }
            });
            Styles.Add(new Style(x => x.OfType<Button>().Name("BtnConvertDff").Class(":pointerover").Template().OfType<ContentPresenter>())
            {
                Setters = { new Setter(ContentPresenter.BackgroundProperty, Hex("#FFB74D")) }
            });

            // TextBlocks tagged SummaryHighlight turn gold and bold and breathe between 0.5 and 1
            // opacity, 2 s each way with sine easing.
            Styles.Add(new Style(x => x.OfType<TextBlock>().Class("SummaryHighlight"))
            {
                Animations = { Pulse(TimeSpan.FromSeconds(2), 0.5, new SineEaseInOut()) },
                Setters =
                {
                    new Setter(TextBlock.ForegroundProperty, Hex("#D4AF37")),
                    new Setter(TextBlock.FontWeightProperty, FontWeight.Bold)
                }
            });

            // Applies to any Grid tagged TrackRow. While the row is hovered, the TrackPlay button
            // inside it gets a gold glyph on a transparent background. Hovering anywhere on the
            // row triggers it, not just the button.
            Styles.Add(new Style(x => x.OfType<Grid>().Class("TrackRow").Class(":pointerover").Descendant().OfType<Button>().Class("TrackPlay").Template().OfType<ContentPresenter>())
            {
                Setters =
                {
                    new Setter(ContentPresenter.ForegroundProperty, Hex("#D4AF37")),
                    new Setter(ContentPresenter.BackgroundProperty, Hex("#00FFFFFF"))
                }
            });

            // While a TrackRow is hovered, its TrackName text turns gold, bold and 15 px, and
            // pulses 0.6 → 1 over 1.5 s each way.
            Styles.Add(new Style(x => x.OfType<Grid>().Class("TrackRow").Class(":pointerover").Descendant().OfType<TextBlock>().Class("TrackName"))
            {
                Animations = { Pulse(TimeSpan.FromMilliseconds(1500), 0.6, new SineEaseInOut()) },
                Setters =
                {
                    new Setter(TextBlock.ForegroundProperty, Hex("#D4AF37")),
                    new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
                    new Setter(TextBlock.FontSizeProperty, 15d)
                }
            });
        }

        /// <summary>
        /// Two rows: the header on Auto height, then a star row holding both CardMatrix and
        /// DashboardPanel. Both sit in row 1, so they overlap in the same cell, and visibility
        /// decides which one shows. The cards start visible and the dashboard hidden.
        /// </summary>
        private Grid BuildRoot(INameScope scope)
        {
            var root = new Grid
            {
                Margin = new Thickness(50),
                RowDefinitions = new RowDefinitions("Auto,*")
            };

            root.Children.Add(BuildHeader(scope));

            // A 2×2 UniformGrid fills left to right, then top to bottom. The add order below
            // therefore places ISO→DSF top-left, ISO→FLAC top-right, DSF→FLAC bottom-left and
            // DFF→DSF bottom-right.
            CardMatrix = Named(scope, new UniformGrid { Columns = 2, Rows = 2 }, "CardMatrix");
            Grid.SetRow(CardMatrix, 1);
            // Each card gets a source badge, a target badge, and two resource keys for its title
            // and description. A null badge foreground leaves the text colour inherited.
            CardIsoToDsf = BuildCard(scope, "CardIsoToDsf",
                Badge("#333333", "ISO", "#FFFFFF"), Badge("#D4AF37", "DSF", "#111111"), "Card1_Title", "Card1_Desc");
            CardIsoToFlac = BuildCard(scope, "CardIsoToFlac",
                Badge("#333333", "ISO", "#FFFFFF"), Badge("#1E88E5", "FLAC", null), "Card2_Title", "Card2_Desc");
            CardDsfToFlac = BuildCard(scope, "CardDsfToFlac",
                Badge("#D4AF37", "DSF", "#111111"), Badge("#1E88E5", "FLAC", null), "Card3_Title", "Card3_Desc");
            CardDffToDsf = BuildCard(scope, "CardDffToDsf",
                Badge("#D84315", "DFF", null), Badge("#D4AF37", "DSF", "#111111"), "Card4_Title", "Card4_Desc");
            CardMatrix.Children.Add(CardIsoToDsf);
            CardMatrix.Children.Add(CardIsoToFlac);
            CardMatrix.Children.Add(CardDsfToFlac);
            CardMatrix.Children.Add(CardDffToDsf);
            root.Children.Add(CardMatrix);

            // BuildDashboard places its own border in row 1, on top of the card grid.
            root.Children.Add(BuildDashboard(scope));

            return root;
        }

        /// <summary>
        /// Three columns in a 1:2:1 ratio: donate and playback buttons on the left, the title block
        /// centred, and the back button on the right.
        /// </summary>
        private Grid BuildHeader(INameScope scope)
        {
            var header = new Grid
            {
                Margin = new Thickness(0, 30, 0, 20),
                ColumnDefinitions = new ColumnDefinitions("*,2*,*")
            };
            Grid.SetRow(header, 0);

            // A plain Panel overlaps its children, so BtnDonate and BtnHomePlayback share the same
            // space. ZIndex 10 keeps the donate button drawn above the other one.
            var leftPanel = new Panel();
            Grid.SetColumn(leftPanel, 0);

            // The negative left and top margins pull the button up and out past the header's top
            // margin toward the window corner.
            BtnDonate = Named(scope, new Button
            {
                Height = 32,
                Margin = new Thickness(-25, -40, 0, 0),
                Padding = new Thickness(15, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Content = "SUPPORT THE LAB",
                Cursor = HandCursor(),
                FontSize = 12,
                FontWeight = FontWeight.Black,
                ZIndex = 10
            }, "BtnDonate");
            BtnDonate.Classes.Add("AmberAction");
            leftPanel.Children.Add(BtnDonate);

            // This label shows the nearest ancestor Button's Content, with an ellipsis once it
            // would exceed the button's 350 px MaxWidth.
            var homeLabel = new TextBlock
            {
                FontSize = 16,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            homeLabel.Bind(TextBlock.TextProperty, new Binding("Content")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Button) }
            });
            // The template hands back the single homeLabel instance built above, so it belongs to
            // this one button. Changing Content changes the label text through the binding rather
            // than by rebuilding the template.
            BtnHomePlayback = Named(scope, new Button
            {
                MaxWidth = 350,
                Padding = new Thickness(15, 8),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = HandCursor(),
                IsVisible = false,
                // The label shows the caption that code sets as Content.
                ContentTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<object>((_, _) => homeLabel, true)
            }, "BtnHomePlayback");
            BtnHomePlayback.Classes.Add("AmberAction");
            leftPanel.Children.Add(BtnHomePlayback);
            header.Children.Add(leftPanel);

            var titlePanel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(titlePanel, 1);

            var appTitle = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Cursor = HandCursor(),
                FontSize = 54,
                FontWeight = FontWeight.Light,
                Foreground = Hex("#E0E0E0"),
                LetterSpacing = 4,
                Text = "SacdForge"
            };
            // Pressing the app title runs OnLanguageToggleClicked. The title carries a hand cursor
            // to show it is clickable.
            appTitle.PointerPressed += OnLanguageToggleClicked;
            titlePanel.Children.Add(appTitle);

            var projectLink = new TextBlock
            {
                Margin = new Thickness(0, 8, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
                Cursor = HandCursor(),
                FontSize = 16,
                FontWeight = FontWeight.Bold,
                Foreground = Hex("#D4AF37"),
                LetterSpacing = 8,
                Text = "TELRETIA'S PRO LAB - COMMUNITY EDITION"
            };
            // The subtitle reacts to Tapped, a completed press and release, unlike the title,
            // which reacts on press.
            projectLink.Tapped += OnProjectLinkTapped;
            titlePanel.Children.Add(projectLink);
            header.Children.Add(titlePanel);

            // Starts hidden. Its caption comes from the Btn_Back resource, and a click runs
            // OnGlobalNavClicked.
            BtnGlobalNav = Named(scope, new Button
            {
                Padding = new Thickness(20, 10),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Background = Hex("#D4AF37"),
                CornerRadius = new CornerRadius(10),
                Cursor = HandCursor(),
                FontSize = 18,
                FontWeight = FontWeight.Bold,
                Foreground = Hex("#111111"),
                IsVisible = false
            }, "BtnGlobalNav");
            Grid.SetColumn(BtnGlobalNav, 2);
            BtnGlobalNav.Click += OnGlobalNavClicked;
            BindResource(BtnGlobalNav, ContentControl.ContentProperty, "Btn_Back");
            header.Children.Add(BtnGlobalNav);

            return header;
        }

        /// <summary>
        /// Builds a fixed 100×44 rounded tile with centred bold text. When foreground is null the
        /// label's Foreground stays unset, so it inherits the colour from its ancestors.
        /// </summary>
        private static Border Badge(string background, string text, string? foreground)
        {
            var label = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 20,
                FontWeight = FontWeight.Bold,
                Text = text
            };
            if (foreground != null)
                label.Foreground = Hex(foreground);

            return new Border
            {
                Width = 100,
                Height = 44,
                Background = Hex(background),
                CornerRadius = new CornerRadius(8),
                Child = label
            };
        }

        /// <summary>
        /// The card is the only element registered here, under the given name. The badges, arrow
        /// and texts stay unnamed, and the title and description follow their resource keys. The
        /// HiFiCard class supplies the background, border, 30 px margin, glow and hover scale.
        /// </summary>
        private static Border BuildCard(INameScope scope, string name, Border source, Border target, string titleKey, string descKey)
        {
            var formats = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Orientation = Orientation.Horizontal,
                Spacing = 15
            };
            formats.Children.Add(source);
            formats.Children.Add(new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 24,
                Foreground = Hex("#666666"),
                Text = "➔"
            });
            formats.Children.Add(target);

            var title = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                FontSize = 28,
                FontWeight = FontWeight.SemiBold,
                Foreground = Hex("#CCCCCC")
            };
            BindResource(title, TextBlock.TextProperty, titleKey);

            var description = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                FontSize = 16,
                Foreground = Hex("#888888")
            };
            BindResource(description, TextBlock.TextProperty, descKey);

            var body = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 20
            };
            body.Children.Add(formats);
            body.Children.Add(title);
            body.Children.Add(description);

            var card = Named(scope, new Border
            {
                Cursor = HandCursor(),
                Child = body
            }, name);
            card.Classes.Add("HiFiCard");
            return card;
        }

        /// <summary>
        /// Four rows: status header, action buttons, progress strip, then the track list in the
        /// star row so it takes the remaining height. Each child sets its own row, and the two
        /// helpers do that for their results.
        /// </summary>
        private Border BuildDashboard(INameScope scope)
        {
            var content = new Grid
            {
                Margin = new Thickness(30),
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*")
            };

            content.Children.Add(BuildDashboardHeader(scope));
            content.Children.Add(BuildActionArea(scope));

            // Hidden until code shows it. Holds a thin gold progress bar and a right-aligned
            // detail line.
            ProgressArea = Named(scope, new StackPanel
            {
                Margin = new Thickness(0, 20, 0, 0),
                IsVisible = false,
                Spacing = 8
            }, "ProgressArea");
            Grid.SetRow(ProgressArea, 2);
            MasterProgress = Named(scope, new ProgressBar
            {
                Height = 6,
                Background = Hex("#222222"),
                CornerRadius = new CornerRadius(3),
                Foreground = Hex("#D4AF37")
            }, "MasterProgress");
            ProgressArea.Children.Add(MasterProgress);
            TxtProgressDetail = Named(scope, new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                Foreground = Hex("#888888")
            }, "TxtProgressDetail");
            ProgressArea.Children.Add(TxtProgressDetail);
            content.Children.Add(ProgressArea);

            // Track entries fill two columns, and rows are created as items are added. Top
            // alignment keeps a short list from stretching to fill the scroller.
            TrackGrid = Named(scope, new UniformGrid
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Top,
                Columns = 2
            }, "TrackGrid");
            // Scrolling is vertical and appears only when the track grid is taller than the space
            // left in the star row.
            var trackScroller = new ScrollViewer
            {
                Margin = new Thickness(0, 25, 0, 0),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = TrackGrid
            };
            Grid.SetRow(trackScroller, 3);
            content.Children.Add(trackScroller);

            // Starts hidden. Its local Margin of 10 overrides the 30 px margin from the HiFiCard
            // style, while the other card setters still apply.
            DashboardPanel = Named(scope, new Border
            {
                Margin = new Thickness(10),
                IsVisible = false,
                Child = content
            }, "DashboardPanel");
            Grid.SetRow(DashboardPanel, 1);
            DashboardPanel.Classes.Add("HiFiCard");
            return DashboardPanel;
        }

        /// <summary>
        /// Two columns: status and output-folder information stretch on the left, and the playback
        /// widgets take their natural width on the right.
        /// </summary>
        private Grid BuildDashboardHeader(INameScope scope)
        {
            var header = new Grid
            {
                Margin = new Thickness(0, 0, 0, 25),
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            };
            Grid.SetRow(header, 0);

            var info = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 8
            };
            Grid.SetColumn(info, 0);

            TxtStatus = Named(scope, new TextBlock
            {
                FontSize = 28,
                FontWeight = FontWeight.Bold,
                Foreground = Hex("#D4AF37")
            }, "TxtStatus");
            info.Children.Add(TxtStatus);

            TxtFileInfo = Named(scope, new TextBlock
            {
                FontSize = 16,
                Foreground = Hex("#EAEAEA"),
                TextWrapping = TextWrapping.Wrap
            }, "TxtFileInfo");
            info.Children.Add(TxtFileInfo);

            var outputRow = new StackPanel
            {
                Margin = new Thickness(0, 10, 0, 0),
                Orientation = Orientation.Horizontal,
                Spacing = 12
            };
            var outputLabel = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 16,
                Foreground = Hex("#888888")
            };
            BindResource(outputLabel, TextBlock.TextProperty, "Label_Output");
            outputRow.Children.Add(outputLabel);

            // The output path is capped at 400 px and trimmed with an ellipsis, so long paths
            // don't push the buttons off the row.
            TxtOutputDir = Named(scope, new TextBlock
            {
                MaxWidth = 400,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 16,
                Foreground = Hex("#4CAF50"),
                TextTrimming = TextTrimming.CharacterEllipsis
            }, "TxtOutputDir");
            outputRow.Children.Add(TxtOutputDir);

            // Styled gold through the name-matched selector in BuildStyles, not through a class.
            // Its caption comes from the Btn_ChangeDir resource.
            BtnChangeDir = Named(scope, new Button
            {
                Padding = new Thickness(12, 5),
                Cursor = HandCursor()
            }, "BtnChangeDir");
            BtnChangeDir.Click += OnChangeOutputDirClicked;
            BindResource(BtnChangeDir, ContentControl.ContentProperty, "Btn_ChangeDir");
            outputRow.Children.Add(BtnChangeDir);

            // An emoji-only button with a transparent background that runs OnOpenOutputDirClicked.
            BtnOpenOutputDir = Named(scope, new Button
            {
                Background = Hex("#00FFFFFF"),
                Content = "📂",
                Cursor = HandCursor(),
                FontSize = 20,
                Foreground = Hex("#888888")
            }, "BtnOpenOutputDir");
            BtnOpenOutputDir.Click += OnOpenOutputDirClicked;
            outputRow.Children.Add(BtnOpenOutputDir);

            info.Children.Add(outputRow);
            header.Children.Add(info);

            // A single-cell grid: the spectrum card, the gold bar and the vinyl panel all overlap,
            // each placed by its own alignment.
            var playback = new Grid
            {
                Margin = new Thickness(20, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(playback, 1);

            // One bar is created below for each column, so the bars fill a single row inside the
            // fixed 60 px height.
            SpectrumGrid = Named(scope, new UniformGrid
            {
                Height = 60,
                Margin = new Thickness(10),
                VerticalAlignment = VerticalAlignment.Bottom,
                Columns = 10
            }, "SpectrumGrid");
            // Adds exactly SpectrumGrid.Columns bars, so changing Columns changes the bar count
            // too. The bars set no height here, and bottom alignment makes any height given later
            // grow upward from the base.
            for (var i = 0; i < SpectrumGrid.Columns; i++)
            {
                SpectrumGrid.Children.Add(new Rectangle
                {
                    Margin = new Thickness(2),
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Fill = Hex("#D4AF37"),
                    RadiusX = 2,
                    RadiusY = 2
                });
            }

            // A hidden 300×100 frame that holds the spectrum bars.
            VisualizerCard = Named(scope, new Border
            {
                Width = 300,
                Height = 100,
                Background = Hex("#0A0A0A"),
                BorderBrush = Hex("#333333"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                IsVisible = false,
                Child = SpectrumGrid
            }, "VisualizerCard");
            playback.Children.Add(VisualizerCard);

            // A thin bar under the spectrum card that a preview lights up.
            MulticolorBar = Named(scope, new Border
            {
                Height = 3,
                VerticalAlignment = VerticalAlignment.Bottom,
                Background = Hex("#D4AF37"),
                Opacity = 0
            }, "MulticolorBar");
            playback.Children.Add(MulticolorBar);

            var vinylPanel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Orientation = Orientation.Horizontal,
                Spacing = 20
            };

            // Monospaced font so the changing digits keep a steady width. The text starts at
            // "00:00".
            TxtPlaybackTime = Named(scope, new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 22,
                FontWeight = FontWeight.Bold,
                Foreground = Hex("#D4AF37"),
                Text = "00:00"
            }, "TxtPlaybackTime");
            vinylPanel.Children.Add(TxtPlaybackTime);

            // Hidden by default. The RotateTransform gives code an Angle to change for spinning,
            // and the default transform origin is the element's centre.
            VinylCard = Named(scope, new Grid
            {
                Width = 120,
                Height = 120,
                IsVisible = false,
                RenderTransform = new RotateTransform { Angle = 0 }
            }, "VinylCard");
            VinylCard.Children.Add(new Ellipse
            {
                Fill = Hex("#111111"),
                Stroke = Hex("#222222"),
                StrokeThickness = 1
            });
            // A zero sweep draws nothing, so progress shows only once code raises SweepAngle. It
            // is slightly smaller than the 120 px card, so the stroke stays inside its edge.
            ArcProgress = Named(scope, new Arc
            {
                Width = 116,
                Height = 116,
                StartAngle = 270,
                Stroke = Hex("#D4AF37"),
                StrokeLineCap = PenLineCap.Round,
                StrokeThickness = 2.5,
                SweepAngle = 0
            }, "ArcProgress");
            VinylCard.Children.Add(ArcProgress);
            // The gold label disc and the small dark spindle dot are added after the arc, so they
            // draw above it.
            VinylCard.Children.Add(new Ellipse
            {
                Width = 45,
                Height = 45,
                Fill = Hex("#D4AF37")
            });
            VinylCard.Children.Add(new Ellipse
            {
                Width = 6,
                Height = 6,
                Fill = Hex("#151515")
            });
            vinylPanel.Children.Add(VinylCard);
            // The time readout shows and hides together with the vinyl card, because the whole
            // panel's visibility follows VinylCard.IsVisible.
            vinylPanel.Bind(Visual.IsVisibleProperty, new Binding(nameof(IsVisible)) { Source = VinylCard });

            playback.Children.Add(vinylPanel);
            header.Children.Add(playback);

            return header;
        }

        /// <summary>
        /// Two alternative rows of actions in one framed box. Both rows start hidden, so the box
        /// shows only its padding and border until code reveals a row.
        /// </summary>
        private Border BuildActionArea(INameScope scope)
        {
            var actions = new StackPanel
            {
                Spacing = 25,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            PanelIsoActions = Named(scope, new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 20,
                IsVisible = false
            }, "PanelIsoActions");

            // The only ISO action visible by default once its panel is shown. The multi-channel
            // and all-tracks buttons start hidden.
            BtnExtractStereo = Named(scope, new Button
            {
                CornerRadius = new CornerRadius(10),
                Cursor = HandCursor()
            }, "BtnExtractStereo");
            BindResource(BtnExtractStereo, ContentControl.ContentProperty, "Btn_Stereo");
            BtnExtractStereo.Click += OnExtractStereoClicked;
            PanelIsoActions.Children.Add(BtnExtractStereo);

            BtnExtractMulti = Named(scope, new Button
            {
                CornerRadius = new CornerRadius(10),
                IsVisible = false,
                Cursor = HandCursor()
            }, "BtnExtractMulti");
            BindResource(BtnExtractMulti, ContentControl.ContentProperty, "Btn_Multi");
            BtnExtractMulti.Click += OnExtractMultiClicked;
            PanelIsoActions.Children.Add(BtnExtractMulti);

            BtnExtractAll = Named(scope, new Button
            {
                CornerRadius = new CornerRadius(10),
                IsVisible = false,
                Cursor = HandCursor()
            }, "BtnExtractAll");
            BindResource(BtnExtractAll, ContentControl.ContentProperty, "Btn_All");
            BtnExtractAll.Click += OnExtractAllClicked;
            PanelIsoActions.Children.Add(BtnExtractAll);

            actions.Children.Add(PanelIsoActions);

            PanelFileActions = Named(scope, new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 20,
                IsVisible = false
            }, "PanelFileActions");

            // These two buttons set their captions locally instead of binding a resource, so they
            // don't follow resource changes. Their name styles override the AmberAction
            // background: green for FLAC, orange for DFF.
            BtnConvertFlac = Named(scope, new Button
            {
                Content = "Convert to FLAC",
                Foreground = Hex("#000000"),
                FontWeight = FontWeight.Bold,
                FontSize = 22,
                Padding = new Thickness(40, 15),
                CornerRadius = new CornerRadius(12),
                Cursor = HandCursor()
            }, "BtnConvertFlac");
            BtnConvertFlac.Click += OnConvertFlacClicked;
            BtnConvertFlac.Classes.Add("AmberAction");
            PanelFileActions.Children.Add(BtnConvertFlac);

            BtnConvertDff = Named(scope, new Button
            {
                Content = "Remux DFF to DSF",
                Foreground = Hex("#000000"),
                FontWeight = FontWeight.Bold,
                FontSize = 22,
                Padding = new Thickness(40, 15),
                CornerRadius = new CornerRadius(12),
                Cursor = HandCursor()
            }, "BtnConvertDff");
            BtnConvertDff.Click += OnConvertDffClicked;
            BtnConvertDff.Classes.Add("AmberAction");
            PanelFileActions.Children.Add(BtnConvertDff);

            actions.Children.Add(PanelFileActions);

            // The framed box placed in dashboard row 1, holding both action rows.
            ActionSelectionArea = Named(scope, new Border
            {
                Background = Hex("#151515"),
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(30),
                BorderBrush = Hex("#2A2A2A"),
                BorderThickness = new Thickness(1),
                Child = actions
            }, "ActionSelectionArea");
            Grid.SetRow(ActionSelectionArea, 1);
            return ActionSelectionArea;
        }
    }
}
