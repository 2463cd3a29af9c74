/*
 * Builds a borderless license-agreement dialog entirely in code, with a fixed dark colour scheme.
 * The constructor stacks a draggable title bar, a scrolling column of formatted agreement text and
 * a button footer in a three-row grid, and passes its viewOnly flag to the title-bar and footer
 * builders so they add the right buttons. In accept mode the footer's decline and accept buttons
 * set Accepted and then close, so a caller should read Accepted once the window has closed. In
 * view-only mode both the X and Close buttons close without touching Accepted, which stays false.
 * The agreement itself is a fixed sequence of calls to small static helpers, each appending one
 * styled element to a StackPanel.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CueDirector.Views;

/// <summary>
/// EULA window. Pass viewOnly: false to require Accept/Decline,
/// viewOnly: true to show the agreement with close buttons only.
/// </summary>
public sealed class EulaWindow : Window
{
    // EULA colors — fixed dark scheme regardless of app theme
    private static readonly SolidColorBrush BgBrush = Brush(24, 24, 24);
    /// <summary>
    /// Shared by the title bar and the footer, so both bands are slightly darker than the content
    /// area (18 against 24 per channel).
    /// </summary>
    private static readonly SolidColorBrush HeaderBrush = Brush(18, 18, 18);
    /// <summary>
    /// The trailing underscore keeps this field's name apart from the BorderBrush property that the
    /// window and its Border children already have. In the builders' object initializers,
    /// BorderBrush = BorderBrush_ sets the control's property from this field.
    /// </summary>
    private static readonly SolidColorBrush BorderBrush_ = Brush(51, 51, 51);
    /// <summary>
    /// The four text brushes go from brightest to dimmest (224, 204, 153, 102 per channel). Primary
    /// is used only for the title-bar caption. Secondary is for body text, bullet text and the
    /// decline button. Muted is for notes, bullet glyphs, the footer hint and the X button. Dim is
    /// for the centred meta lines.
    /// </summary>
    private static readonly SolidColorBrush TextPrimary = Brush(224, 224, 224);
    private static readonly SolidColorBrush TextSecondary = Brush(204, 204, 204);
    private static readonly SolidColorBrush TextMuted = Brush(153, 153, 153);
    private static readonly SolidColorBrush TextDim = Brush(102, 102, 102);
    /// <summary>
    /// Used for both the large centred titles and the numbered section headings, so those two
    /// levels share one accent colour.
    /// </summary>
    private static readonly SolidColorBrush HeadingBrush = Brush(91, 155, 213);
    /// <summary>
    /// Used only by AddSubSection, so subsections read as a lighter grey step below the
    /// accent-coloured section headings.
    /// </summary>
    private static readonly SolidColorBrush SubHeadBrush = Brush(192, 192, 192);
    /// <summary>
    /// Also used for the view-only Close button, so the main action in either mode has the same
    /// green look.
    /// </summary>
    private static readonly SolidColorBrush AcceptBrush = Brush(45, 164, 78);
    /// <summary>
    /// A plain grey that, with the lighter secondary text colour, makes decline look less prominent
    /// than accept.
    /// </summary>
    private static readonly SolidColorBrush DeclineBrush = Brush(68, 68, 68);

    /// <summary>
    /// Only the footer's accept handler sets this to true. The decline handler sets it to false,
    /// and any other way of closing leaves the initial false in place, so a caller can treat
    /// anything but true as not accepted.
    /// </summary>
    public bool Accepted { get; private set; } = false;

    /// <summary>
    /// Applied to every text element and button built here except the X button, which takes its
    /// font from the window.
    /// </summary>
    private static readonly FontFamily UiFont = new("Segoe UI");

    /// <summary>
    /// Builds opaque brushes from byte channels (0–255). The static brush fields above call it once
    /// each when the class is first used, and every window instance then shares those brushes.
    /// </summary>
    private static SolidColorBrush Brush(byte r, byte g, byte b)
        => new(Color.FromRgb(r, g, b));

    /// <summary>
    /// viewOnly selects the mode for the whole window: true gives close-only buttons, false gives
    /// decline and accept buttons with no title-bar close. The flag is passed on to both the
    /// title-bar and footer builders.
    /// </summary>
    public EulaWindow(bool viewOnly)
    {
        // Although WindowStyle.None hides the system caption, the window keeps its Title, so the
        // text still names the window outside the client area, for example on the taskbar.
        Title = "CueDirector — End User License Agreement";
        Width = 740;
        Height = 700;
        MinWidth = 500;
        MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Removing the system chrome also removes the system close button and drag area.
        // BuildTitleBar restores dragging itself, and it adds an X button only in view-only mode.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = false;
        // Shows a resize grip in the bottom-right corner of the chromeless window, and
        // MinWidth/MinHeight stop it being dragged smaller than 500 by 400.
        ResizeMode = ResizeMode.CanResizeWithGrip;
        Background = BgBrush;

        if (!viewOnly)
        {
            Closing += (_, e) =>
            {
            };
        }

        // Only the middle row is star-sized, so resizing stretches or shrinks the scrolling text
        // while the title bar and footer keep their natural heights.
        Grid root = new();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // title bar
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // content
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // footer

        // ── Title bar ────────────────────────────────────────────────────────
        Border titleBar = BuildTitleBar(viewOnly);
        // Grid children default to row 0, so the title bar needs no Grid.SetRow call, unlike the
        // two parts that follow.
        root.Children.Add(titleBar);

        // ── Scrollable content ───────────────────────────────────────────────
        ScrollViewer scroll = BuildScrollContent();
        Grid.SetRow(scroll, 1);
        root.Children.Add(scroll);

        // ── Footer buttons ───────────────────────────────────────────────────
        Border footer = BuildFooter(viewOnly);
        Grid.SetRow(footer, 2);
        root.Children.Add(footer);

        // The window has no content until this assignment, which happens only after all three
        // parts have been placed in their rows.
        Content = root;
    }

    /// <summary>
    /// This is an instance method rather than static because its handlers call DragMove and Close
    /// on this particular window.
    /// </summary>
    private Border BuildTitleBar(bool viewOnly)
    {
        // The one-pixel bottom border separates the bar from the scrolling content. The footer
        // mirrors it with a one-pixel top border.
        Border bar = new()
        {
            Background = HeaderBrush,
            BorderBrush = BorderBrush_,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(24, 14, 12, 14)
        };

        // DragMove only works while the left mouse button is held down. Calling it from this
        // handler meets that condition, so pressing anywhere on the bar, including on the caption,
        // starts moving the window.
        bar.MouseLeftButtonDown += (_, __) => DragMove();

        // Two columns: the caption fills all remaining width in the star column, and the auto
        // column shrinks to the X button, or to nothing when there is no button.
        Grid titleGrid = new();
        titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        TextBlock title = new()
        {
            Text = "End User License Agreement",
            FontFamily = UiFont,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = TextPrimary,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(title, 0);
        titleGrid.Children.Add(title);

        // In accept mode no X button is added, so the title bar offers no way out and the user has
        // to choose one of the footer buttons.
        if (viewOnly)
        {
            Button xBtn = MakeXButton();
            // Closes without changing Accepted, which is correct for view-only use because nothing
            // is being agreed to.
            xBtn.Click += (_, __) => Close();
            Grid.SetColumn(xBtn, 1);
            titleGrid.Children.Add(xBtn);
        }

        bar.Child = titleGrid;
        return bar;
    }

    /// <summary>
    /// Static because it uses no window state. It only wraps the generated text in a scroll viewer.
    /// </summary>
    private static ScrollViewer BuildScrollContent()
    {
        // Turning off horizontal scrolling limits the content to the viewport width, which is what
        // makes the wrapping TextBlocks wrap. The vertical bar appears only when the text is
        // taller than the visible area.
        ScrollViewer scroll = new()
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(28, 24, 16, 24)
        };

        // The 12-unit right margin, on top of the viewer's 16-unit right padding, keeps wrapped
        // text away from the vertical scrollbar.
        StackPanel content = new() { Margin = new Thickness(0, 0, 12, 0) };
        BuildEulaContent(content);
        scroll.Content = content;
        return scroll;
    }

    /// <summary>
    /// Like the title bar, this is an instance method because its button handlers set Accepted and
    /// call Close on this window.
    /// </summary>
    private Border BuildFooter(bool viewOnly)
    {
        Border footer = new()
        {
            Background = HeaderBrush,
            BorderBrush = BorderBrush_,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(24, 14, 24, 14)
        };

        // A right-aligned horizontal row, so the children appear from left to right in the order
        // they are added, pressed against the right edge.
        StackPanel btnRow = new()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };

        if (viewOnly)
        {
            // In view-only mode the footer has just this one button, which closes without touching
            // Accepted, the same as the title-bar X.
            Button close = MakePrimaryButton("Close", AcceptBrush);
            close.Click += (_, __) => Close();
            btnRow.Children.Add(close);
        }
        else
        {
            // The hint is plain text placed to the left of the buttons. Its 20-unit right margin
            // separates it from the decline button, which adds its own 10-unit left margin.
            TextBlock hint = new()
            {
                Text = "Scroll to read the full agreement before accepting.",
                FontFamily = UiFont,
                FontSize = 12,
                Foreground = TextMuted,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 20, 0)
            };

            Button decline = MakeSecondaryButton("I Decline", DeclineBrush);
            // Sets false explicitly before closing, so the outcome is false even if the property
            // had been changed earlier.
            decline.Click += (_, __) => { Accepted = false; Close(); };

            Button accept = MakePrimaryButton("I Accept", AcceptBrush);
            // Accepted is set before Close so that it already holds true when closing begins and
            // when the caller regains control.
            accept.Click += (_, __) => { Accepted = true; Close(); };

            // The order hint, decline, accept places accept at the far right of the row.
            btnRow.Children.Add(hint);
            btnRow.Children.Add(decline);
            btnRow.Children.Add(accept);
        }

        footer.Child = btnRow;
        return footer;
    }

    /// <summary>
    /// Builds the agreement as one ordered series of helper calls, and the order of the calls is
    /// the order on screen. All-capitals passages use AddNote, numbered headings use AddSection,
    /// and their numbered parts use AddSubSection. Section numbers and cross-references are typed
    /// into the strings and not generated, so inserting or reordering sections means editing those
    /// numbers by hand.
    /// </summary>
    private static void BuildEulaContent(StackPanel stack)
    {
        AddCenteredTitle(stack, "CueDirector");
        AddCenteredTitle(stack, "End User License Agreement");
        // A small centred line in the dim colour, placed under the two centred titles, with a
        // 12-unit spacer before the opening notice.
        AddCenteredMeta(stack, "Effective Date: April 10, 2026");
        AddSpacer(stack, 12);

        // Shown through AddNote, so this all-capitals notice appears smaller and more muted than
        // normal body text.
        AddNote(stack, "PLEASE READ THIS END USER LICENSE AGREEMENT (“AGREEMENT” OR “EULA”) CAREFULLY BEFORE INSTALLING OR USING CUEDIRECTOR. BY INSTALLING, COPYING, OR OTHERWISE USING THE SOFTWARE, YOU AGREE TO BE BOUND BY THE TERMS OF THIS AGREEMENT. IF YOU DO NOT AGREE TO THESE TERMS, DO NOT INSTALL OR USE THE SOFTWARE.");
        AddSpacer(stack, 12);

        AddSection(stack, "1. Definitions");
        AddBody(stack, "For purposes of this Agreement, the following terms have the meanings set forth below:");
        AddBullet(stack, "“Software” means the CueDirector application, including all associated files, documentation, updates, and related materials provided by the Licensor.");
        AddBullet(stack, "“Licensor” means Alex Morgan and the CueDirector development team.");
        AddBullet(stack, "“You” or “Licensee” means the individual or entity installing or using the Software.");
        AddBullet(stack, "“Educational Institution” means any K-12 school, school district, college, university, or other accredited educational organization, whether public or private.");
        AddBullet(stack, "“Community Theater” means any non-commercial, community-based performing arts organization that is not operated for profit as its primary purpose.");
        AddBullet(stack, "“Permitted Use” means use by an Educational Institution or Community Theater as defined herein.");

        AddSection(stack, "2. Grant of License");
        AddSubSection(stack, "2.1 Free License for Permitted Users");
        AddBody(stack, "Subject to the terms and conditions of this Agreement, Licensor hereby grants to Educational Institutions and Community Theaters a non-exclusive, non-transferable, royalty-free license to install and use the Software solely for internal, non-commercial purposes related to theatrical production, stage management, audio-visual control, and show production activities.");

        AddSubSection(stack, "2.2 Scope of License");
        // This sentence refers to Section 2.1 by its literal number, so it has to change if the
        // subsection headings are renumbered.
        AddBody(stack, "The license granted under Section 2.1 permits you to:");
        AddBullet(stack, "Install and run the Software on computers owned or controlled by your organization.");
        AddBullet(stack, "Use the Software for its intended purpose of show control, cue management, and related theatrical production functions.");
        AddBullet(stack, "Make a reasonable number of backup copies of the Software solely for archival purposes.");

        AddSubSection(stack, "2.3 No License for Commercial Use");
        AddBody(stack, "This Agreement does not grant a license to use the Software for commercial theatrical productions, professional entertainment companies, corporate events, rental operations, or any other use outside of Permitted Use. Parties not qualifying as Educational Institutions or Community Theaters must obtain a separate commercial license from the Licensor.");

        AddSection(stack, "3. Restrictions");
        AddBody(stack, "You may NOT, and you may not permit any third party to:");
        AddBullet(stack, "Copy, reproduce, or distribute the Software to any party other than as expressly permitted under Section 2.");
        AddBullet(stack, "Sell, rent, lease, sublicense, transfer, or otherwise commercially exploit the Software or any rights therein.");
        AddBullet(stack, "Modify, adapt, translate, or create derivative works based upon the Software.");
        AddBullet(stack, "Reverse engineer, disassemble, decompile, or otherwise attempt to derive the source code of the Software, except to the limited extent expressly permitted by applicable law notwithstanding this restriction, and then only after prior written notice to Licensor.");
        AddBullet(stack, "Remove, alter, or obscure any proprietary notices, labels, or marks on the Software.");
        AddBullet(stack, "Use the Software in any manner that violates applicable local, state, national, or international law or regulation.");
        AddBullet(stack, "Use the Software to develop a competing product or service.");
        AddBullet(stack, "Represent that you have any ownership rights in the Software.");

        AddSection(stack, "4. Intellectual Property");
        AddSubSection(stack, "4.1 Ownership");
        AddBody(stack, "The Software is licensed, not sold. Licensor retains all right, title, and interest in and to the Software, including all intellectual property rights therein. This Agreement does not convey to you any rights of ownership in or to the Software.");

        AddSubSection(stack, "4.2 Third-Party Technologies");
        AddBody(stack, "The Software incorporates certain third-party libraries, frameworks, components, and technologies (“Third-Party Components”) that are used under their respective licenses. These Third-Party Components remain the property of their respective owners and are subject to the terms of their individual licenses. Your use of the Software constitutes acceptance of those third-party license terms as applicable. A list of Third-Party Components and their applicable licenses may be found in the Software documentation or accompanying license files.");

        AddSubSection(stack, "4.3 Feedback");
        AddBody(stack, "If you provide Licensor with any suggestions, comments, or other feedback regarding the Software (“Feedback”), Licensor may use such Feedback for any purpose without obligation to you. You hereby grant Licensor a perpetual, irrevocable, royalty-free license to use, reproduce, modify, and incorporate such Feedback into future versions of the Software.");

        AddSection(stack, "5. Disclaimer of Warranties");
        AddNote(stack, "THE SOFTWARE IS PROVIDED “AS IS” AND “AS AVAILABLE,” WITHOUT WARRANTY OF ANY KIND, EXPRESS OR IMPLIED. TO THE MAXIMUM EXTENT PERMITTED BY APPLICABLE LAW, LICENSOR EXPRESSLY DISCLAIMS ALL WARRANTIES, INCLUDING BUT NOT LIMITED TO:");
        AddBullet(stack, "Any implied warranty of merchantability, fitness for a particular purpose, or non-infringement.");
        AddBullet(stack, "Any warranty that the Software will meet your requirements or expectations.");
        AddBullet(stack, "Any warranty that the Software will be uninterrupted, timely, secure, or error-free.");
        AddBullet(stack, "Any warranty that the results obtained from use of the Software will be accurate, reliable, or complete.");
        AddBullet(stack, "Any warranty that defects in the Software will be corrected.");
        AddNote(stack, "YOU ASSUME ALL RISK ASSOCIATED WITH THE INSTALLATION AND USE OF THE SOFTWARE. Some jurisdictions do not allow the exclusion of implied warranties, so the above exclusion may not apply to you. In such jurisdictions, Licensor’s warranties are limited to the minimum warranty permitted by applicable law.");

        AddSection(stack, "6. Limitation of Liability");
        AddNote(stack, "TO THE MAXIMUM EXTENT PERMITTED BY APPLICABLE LAW, IN NO EVENT SHALL LICENSOR, ITS DEVELOPERS, CONTRIBUTORS, OR AFFILIATES BE LIABLE FOR ANY INDIRECT, INCIDENTAL, SPECIAL, EXEMPLARY, CONSEQUENTIAL, OR PUNITIVE DAMAGES WHATSOEVER, INCLUDING BUT NOT LIMITED TO: LOSS OF PROFITS, LOSS OF DATA, LOSS OF GOODWILL, BUSINESS INTERRUPTION, COST OF SUBSTITUTE GOODS OR SERVICES, OR ANY OTHER COMMERCIAL OR FINANCIAL LOSSES, ARISING OUT OF OR RELATED TO YOUR USE OR INABILITY TO USE THE SOFTWARE, EVEN IF LICENSOR HAS BEEN ADVISED OF THE POSSIBILITY OF SUCH DAMAGES.");
        AddNote(stack, "IN NO EVENT SHALL LICENSOR’S TOTAL CUMULATIVE LIABILITY ARISING OUT OF OR RELATED TO THIS AGREEMENT EXCEED ZERO DOLLARS ($0.00), REFLECTING THE FACT THAT THE SOFTWARE IS PROVIDED FREE OF CHARGE.");
        AddBody(stack, "The limitations of liability set forth in this Section are a fundamental element of the basis of the bargain between Licensor and you, and the Software would not be provided without such limitations. Some jurisdictions do not allow the exclusion or limitation of liability for consequential or incidental damages, so the above limitation may not apply to you.");

        AddSection(stack, "7. Indemnification");
        AddBody(stack, "You agree to indemnify, defend, and hold harmless Licensor and its developers, contributors, officers, and agents from and against any claims, liabilities, damages, judgments, awards, losses, costs, expenses, or fees (including reasonable attorneys’ fees) arising out of or relating to your violation of this Agreement or your use of the Software, including but not limited to: any use of the Software’s features, content, or services other than as expressly authorized in this Agreement.");

        AddSection(stack, "8. Updates and Support");
        AddSubSection(stack, "8.1 No Obligation");
        AddBody(stack, "Licensor has no obligation to provide updates, upgrades, patches, bug fixes, new features, technical support, or any other maintenance or support services for the Software. Any updates or new versions that Licensor may make available, if any, shall be subject to this Agreement unless accompanied by a separate license agreement.");

        AddSubSection(stack, "8.2 Voluntary Support");
        AddBody(stack, "To the extent Licensor provides any voluntary support, community resources, or documentation, such support is provided on a best-effort, as-available basis and does not constitute a warranty or guarantee of any kind.");

        AddSection(stack, "9. Term and Termination");
        AddSubSection(stack, "9.1 Term");
        AddBody(stack, "This Agreement is effective upon your first installation or use of the Software and continues until terminated.");

        AddSubSection(stack, "9.2 Termination by You");
        AddBody(stack, "You may terminate this Agreement at any time by uninstalling and destroying all copies of the Software in your possession or control.");

        AddSubSection(stack, "9.3 Termination by Licensor");
        AddBody(stack, "Licensor may terminate this Agreement immediately upon written notice if you materially breach any term of this Agreement and fail to cure such breach within thirty (30) days after receiving notice of the breach.");

        AddSubSection(stack, "9.4 Effect of Termination");
        // The list of surviving sections is literal text tied to the current numbering of the
        // AddSection and AddSubSection headings.
        AddBody(stack, "Upon termination of this Agreement for any reason, the license granted herein will immediately terminate, and you must promptly uninstall and destroy all copies of the Software in your possession or control. Sections 3, 4, 5, 6, 7, 9.4, and 10 shall survive termination of this Agreement.");

        AddSection(stack, "10. General Provisions");
        AddSubSection(stack, "10.1 Governing Law");
        AddBody(stack, "This Agreement shall be governed by and construed in accordance with the laws of the State of Michigan, United States of America, without regard to its conflict of law provisions. Any legal action or proceeding arising under this Agreement shall be brought exclusively in the courts located in Ottawa County, Michigan.");

        AddSubSection(stack, "10.2 Entire Agreement");
        AddBody(stack, "This Agreement constitutes the entire agreement between you and Licensor with respect to the Software and supersedes all prior or contemporaneous understandings, agreements, representations, and warranties, whether written or oral, with respect to the Software.");

        AddSubSection(stack, "10.3 Severability");
        AddBody(stack, "If any provision of this Agreement is held to be unenforceable or invalid, such provision will be changed and interpreted to accomplish the objectives of such provision to the greatest extent possible under applicable law, and the remaining provisions will continue in full force and effect.");

        AddSubSection(stack, "10.4 Waiver");
        AddBody(stack, "Licensor’s failure to enforce any right or provision of this Agreement will not be considered a waiver of such right or provision. The waiver of any such right or provision will be effective only if in writing and signed by Licensor.");

        AddSubSection(stack, "10.5 No Assignment");
        AddBody(stack, "You may not assign or transfer this Agreement or any rights granted hereunder, by operation of law or otherwise, without Licensor’s prior written consent. Any attempt to do so without such consent will be void. Licensor may freely assign or transfer this Agreement without restriction.");

        AddSubSection(stack, "10.6 Export Compliance");
        AddBody(stack, "You agree to comply with all applicable export and import laws and regulations in connection with your use of the Software. You represent and warrant that you are not located in a country that is subject to a United States Government embargo, and that you are not listed on any United States Government list of prohibited or restricted parties.");

        AddSubSection(stack, "10.7 Notices");
        AddBody(stack, "Any notices required or permitted under this Agreement shall be provided in writing. You may contact Licensor regarding this Agreement through the official CueDirector project channels.");

        AddSubSection(stack, "10.8 Amendment");
        AddBody(stack, "Licensor reserves the right to modify this Agreement at any time. Continued use of the Software following notice of such modifications shall constitute your acceptance of the modified Agreement.");

        // The 20-unit gap is larger than the 18-unit top margin of a normal section heading, which
        // sets the acknowledgment block apart from the numbered sections.
        AddSpacer(stack, 20);
        AddSection(stack, "ACKNOWLEDGMENT");
        AddNote(stack, "BY INSTALLING OR USING THE SOFTWARE, YOU ACKNOWLEDGE THAT YOU HAVE READ THIS AGREEMENT, UNDERSTAND IT, AND AGREE TO BE BOUND BY ITS TERMS AND CONDITIONS. IF YOU ARE ACCEPTING THESE TERMS ON BEHALF OF AN ORGANIZATION, YOU REPRESENT AND WARRANT THAT YOU HAVE THE AUTHORITY TO BIND THAT ORGANIZATION TO THIS AGREEMENT.");

        AddSpacer(stack, 16);
        // Uses the same centred, dim, wrapping style as the meta line under the titles at the top,
        // so the text is framed by matching header and footer lines.
        AddCenteredMeta(stack, "Copyright © 2026 Alex Morgan. All rights reserved.");
        AddCenteredMeta(stack, "CueDirector is free for Educational Institutions and Community Theater. Not open source.");
        // The final spacer leaves 24 units of empty space below the last line when the text is
        // scrolled all the way down.
        AddSpacer(stack, 24);
    }

    // ── Content helpers ───────────────────────────────────────────────────────

    private static void AddCenteredTitle(StackPanel s, string text) =>
        s.Children.Add(new TextBlock
        {
            Text = text,
            FontFamily = UiFont,
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Foreground = HeadingBrush,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 0, 0, 4)
        });

    /// <summary>
    /// Unlike AddCenteredTitle, this sets TextWrapping.Wrap, so a long meta line wraps onto centred
    /// extra lines instead of running past the panel.
    /// </summary>
    private static void AddCenteredMeta(StackPanel s, string text) =>
        s.Children.Add(new TextBlock
        {
            Text = text,
            FontFamily = UiFont,
            FontSize = 11,
            Foreground = TextDim,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 2)
        });

    /// <summary>
    /// No wrapping is set, so each heading stays on one line. The 18-unit top margin makes the gap
    /// before a section larger than the 10-unit gap before a subsection.
    /// </summary>
    private static void AddSection(StackPanel s, string text) =>
        s.Children.Add(new TextBlock
        {
            Text = text,
            FontFamily = UiFont,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = HeadingBrush,
            Margin = new Thickness(0, 18, 0, 4)
        });

    /// <summary>
    /// Same size as body text (13) but semibold and lighter grey. With no wrapping set, each
    /// subsection title is expected to fit on one line.
    /// </summary>
    private static void AddSubSection(StackPanel s, string text) =>
        s.Children.Add(new TextBlock
        {
            Text = text,
            FontFamily = UiFont,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = SubHeadBrush,
            Margin = new Thickness(0, 10, 0, 4)
        });

    /// <summary>
    /// The standard wrapping paragraph style. The 4-unit margins above and below mean two
    /// paragraphs in a row are 8 units apart.
    /// </summary>
    private static void AddBody(StackPanel s, string text) =>
        s.Children.Add(new TextBlock
        {
            Text = text,
            FontFamily = UiFont,
            FontSize = 13,
            Foreground = TextSecondary,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 4)
        });

    /// <summary>
    /// Each bullet is a small two-column grid instead of a single TextBlock, so wrapped lines of
    /// the text line up under the first word rather than under the bullet glyph.
    /// </summary>
    private static void AddBullet(StackPanel s, string text)
    {
        // The 14-unit left margin indents bullets relative to body paragraphs. The 3-unit vertical
        // margins keep list items tighter than paragraphs.
        Grid row = new() { Margin = new Thickness(14, 3, 0, 3) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        TextBlock bullet = new()
        {
            Text = "•",
            FontFamily = UiFont,
            FontSize = 13,
            Foreground = TextMuted,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Top
        };

        TextBlock body = new()
        {
            Text = text,
            FontFamily = UiFont,
            FontSize = 13,
            Foreground = TextSecondary,
            TextWrapping = TextWrapping.Wrap
        };
        // Only the text needs an explicit column. The glyph is left in the default column 0, which
        // is auto-sized to its width plus its 8-unit right margin.
        Grid.SetColumn(body, 1);

        row.Children.Add(bullet);
        row.Children.Add(body);
        s.Children.Add(row);
    }

    /// <summary>
    /// Used for the all-capitals notices: one size smaller than body text and in the muted colour,
    /// with 6-unit margins so consecutive notes stay visually distinct.
    /// </summary>
    private static void AddNote(StackPanel s, string text) =>
        s.Children.Add(new TextBlock
        {
            Text = text,
            FontFamily = UiFont,
            FontSize = 12,
            Foreground = TextMuted,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 6)
        });

    /// <summary>
    /// An empty Border with a fixed height acts as a vertical gap in the stack. h is in
    /// device-independent units, the same units used by the margins elsewhere.
    /// </summary>
    private static void AddSpacer(StackPanel s, double h) =>
        s.Children.Add(new Border { Height = h });

    // ── Button factories ──────────────────────────────────────────────────────

    private static Button MakeXButton()
    {
        // A fixed 32 by 32 square with a transparent background and no border, so only the glyph
        // shows on the title bar. It sets no FontFamily and so uses the window's font.
        return new Button
        {
            Content = "✕",
            Width = 32,
            Height = 32,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = TextMuted,
            FontSize = 14,
            Cursor = System.Windows.Input.Cursors.Hand
        };
    }

    /// <summary>
    /// White semibold text on the given background. The 10-unit left margin spaces each button from
    /// whatever comes before it in the footer row.
    /// </summary>
    private static Button MakePrimaryButton(string label, SolidColorBrush bg)
    {
        return new Button
        {
            Content = label,
            Padding = new Thickness(20, 8, 20, 8),
            Background = bg,
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            FontFamily = UiFont,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Cursor = System.Windows.Input.Cursors.Hand,
            Margin = new Thickness(10, 0, 0, 0)
        };
    }

    /// <summary>
    /// Same size and padding as the primary button, but with normal font weight and the grey
    /// secondary text colour, so it draws less attention than the accept action next to it.
    /// </summary>
    private static Button MakeSecondaryButton(string label, SolidColorBrush bg)
    {
        return new Button
        {
            Content = label,
            Padding = new Thickness(20, 8, 20, 8),
            Background = bg,
            Foreground = TextSecondary,
            BorderThickness = new Thickness(0),
            FontFamily = UiFont,
            FontSize = 13,
            Cursor = System.Windows.Input.Cursors.Hand,
            Margin = new Thickness(10, 0, 0, 0)
        };
    }
}
