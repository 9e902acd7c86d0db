/*
 * Applies a MainThemePalette to the form's control tree by matching each control's type and its
 * string Tag, which acts as a theme role. ApplyThemeToChildren walks every descendant recursively;
 * labels also take their colours from the role of an ancestor, found through HasThemeRole.
 * ApplyLogWorkspaceTheme is a separate pass over the log workspace panel: it recolours titles, the
 * notification history control and the log list rows, then styles the clear button and the log
 * text box. Dark mode for custom controls is inferred from the palette background's red channel.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Security.Cryptography;
using System.IO.Compression;


namespace ItemManiaAutoRelist;
internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Recurses depth-first, and each child is coloured before its own children are visited. So by
    /// the time a descendant reads its parent's BackColor, that parent already carries the new
    /// palette.
    /// </summary>
    private static void ApplyThemeToChildren(
        Control parent,
        MainThemePalette palette)
    {
        foreach (Control child in parent.Controls)
        {
            // A Tag that is not a string yields a null role, which matches no named case and falls
            // to the defaults.
            var role = child.Tag as string;
            // The border colour is set apart from the else-if chain below, so a rounded panel
            // still gets its BackColor from the Panel or table branch.
            if (child is RoundedPanel rounded)
                rounded.BorderColor = palette.Border;
            else if (
                child is RoundedTableLayoutPanel roundedTable
            )
                roundedTable.BorderColor = palette.Border;

            // TableLayoutPanel derives from Panel, so it is excluded here to route tables to the
            // next branch, which has its own role list.
            if (child is Panel panel && child is not TableLayoutPanel)
            {
                panel.BackColor = role switch
                {
                    "app-header" => palette.Header,
                    "side-nav" => palette.Sidebar,
                    "side-nav-content" => palette.Card,
                    "command-bar" => palette.CommandBar,
                    "premium-inspection-host" =>
                        palette.Background,
                    "premium-inspection-header" =>
                        palette.CommandBar,
                    "operation-workspace" =>
                        palette.Background,
                    "settings-drawer" =>
                        palette.Card,
                    _ => palette.Card
                };
            }
            else if (
                child is TableLayoutPanel table &&
                role != "account-header"
            )
            {
                child.BackColor = role == "content" ||
                    role == "root" ||
                    role == "workspace" ||
                    role == "premium-inspection-root" ||
                    role == "dashboard-root" ||
                    role == "operation-workspace" ||
                    role == "operation-side"
                        ? palette.Background
                        : palette.Card;
            }
            else if (child is TextBox textBox)
            {
                // Multiline or read-only boxes, such as log output, use the log surface colour;
                // editable single-line boxes use the input colour.
                textBox.BackColor = textBox.Multiline ||
                    textBox.ReadOnly
                        ? palette.LogSurface
                        : palette.Input;
                textBox.ForeColor = palette.Text;
                // The background's red channel is the dark-mode test: a background with R = 30
                // turns dark mode on, and one with R = 245 turns it off.
                if (textBox is ThemedTextBox premiumTextBox)
                    premiumTextBox.SetDarkMode(
                        palette.Background.R < 40
                    );
            }
            else if (child is ListView listView)
            {
                listView.BackColor = palette.Input;
                listView.ForeColor = palette.Text;
                if (listView is BufferedListView premiumListView)
                    premiumListView.SetDarkMode(
                        palette.Background.R < 40
                    );
            }
            else if (child is ComboBox comboBox)
            {
                comboBox.BackColor = palette.Input;
                comboBox.ForeColor = palette.Text;
            }
            else if (child is CheckBox checkBox)
            {
                // This blends the check box into its container, which was recoloured earlier in
                // this same pass. Card is only a fallback when there is no parent.
                checkBox.BackColor =
                    checkBox.Parent?.BackColor ??
                    palette.Card;
                checkBox.ForeColor = palette.Text;
            }
            else if (child is DateTimePicker picker)
            {
                picker.BackColor = palette.Input;
                picker.ForeColor = palette.Text;
            }
            else if (child is NumericUpDown numeric)
            {
                numeric.BackColor = palette.Input;
                numeric.ForeColor = palette.Text;
            }
            else if (
                child is SidebarAccountButton sidebarButton &&
                (
                    role == "side-nav-active" ||
                    role == "side-nav-button"
                )
            )
            {
                sidebarButton.BackColor = role ==
                    "side-nav-active"
                        ? palette.CommandBar
                        : palette.Sidebar;
                sidebarButton.HoverBackColor =
                    palette.CommandBar;
                sidebarButton.ForeColor = role ==
                    "side-nav-active"
                        ? palette.Text
                        : palette.SidebarText;
                // An inactive button's border matches the sidebar colour, so it draws no visible
                // outline; the active one shows the palette border.
                sidebarButton.BorderColor = role ==
                    "side-nav-active"
                        ? palette.Border
                        : palette.Sidebar;
                sidebarButton.AccentColor =
                    palette.Primary;
                sidebarButton.Invalidate();
            }
            else if (child is Button button)
            {
                // Buttons with roles not listed in these cases keep whatever colours they already
                // have.
                if (role == "side-add-button" ||
                    role == "side-group-button")
                {
                    button.BackColor = role ==
                        "side-add-button"
                        ? palette.Card
                        : palette.Sidebar;
                    button.ForeColor = palette.SidebarText;
                    button.FlatAppearance.BorderColor =
                        role == "side-add-button"
                            ? palette.Card
                            : palette.Border;
                    // The add button has no border, and its border colour equals its background; a
                    // group button gets a 1-pixel border.
                    button.FlatAppearance.BorderSize =
                        role == "side-add-button" ? 0 : 1;
                }
                else if (role == "top-nav-active" ||
                    role == "top-nav-button")
                {
                    button.BackColor = role ==
                        "top-nav-active"
                            ? palette.Primary
                            : palette.CommandBar;
                    button.ForeColor = role ==
                        "top-nav-active"
                            ? Color.White
                            : palette.TextSecondary;
                    button.FlatAppearance.BorderColor =
                        role == "top-nav-active"
                            ? palette.Primary
                            : palette.Border;
                    button.FlatAppearance.BorderSize = 1;
                }
                else if (role == "drawer-close" ||
                    role == "drawer-button")
                {
                    button.BackColor = palette.Card;
                    button.ForeColor =
                        palette.TextSecondary;
                    button.FlatAppearance.BorderColor =
                        palette.Border;
                }
                else if (
                    role == "premium-close-button"
                )
                {
                    button.BackColor =
                        palette.MutedSurface;
                    button.ForeColor = palette.Text;
                    button.FlatAppearance.BorderColor =
                        palette.Border;
                    button.FlatAppearance.BorderSize = 1;
                }
            }
            else if (
                child is Label label &&
                HasThemeRole(child, "side-nav")
            )
            {
                label.ForeColor = role switch
                {
                    "side-brand" => Color.White,
                    "side-section" =>
                        palette.SidebarSectionText,
                    _ => palette.SidebarText
                };
            }
            else if (
                child is Label topLabel &&
                HasThemeRole(child, "app-header")
            )
            {
                topLabel.ForeColor =
                    palette.HeaderText;
            }
            else if (
                child is Label drawerLabel &&
                HasThemeRole(child, "settings-drawer")
            )
            {
                // Inside the settings drawer, only a label tagged "drawer-title" gets the main
                // text colour; every other drawer label is secondary.
                drawerLabel.ForeColor =
                    drawerLabel.Tag as string ==
                        "drawer-title"
                            ? palette.Text
                            : palette.TextSecondary;
            }
            else if (
                child is Label generalLabel &&
                !HasThemeRole(child, "app-header") &&
                !HasThemeRole(child, "account-header")
            )
            {
                // ToArgb is compared because Color equality also compares names, so a white built
                // from ARGB values would not equal Color.White. Labels with any other explicit
                // background keep it.
                if (
                    generalLabel.BackColor ==
                        Color.Transparent ||
                    generalLabel.BackColor.ToArgb() ==
                        Color.White.ToArgb()
                )
                    generalLabel.BackColor =
                        Color.Transparent;
                // Labels tagged "log-statistics-account-title" keep their existing fore colour.
                if (role != "log-statistics-account-title")
                    generalLabel.ForeColor = role switch
                    {
                        "premium-title" => palette.Text,
                        "log-workspace-title" => palette.Text,
                        "content-primary" => palette.Text,
                        "premium-success-value" =>
                            palette.Success,
                        _ =>
                            palette.TextSecondary
                    };
            }

            // Recursion runs for every child, whichever branch matched, so every level of nesting
            // is themed.
            ApplyThemeToChildren(child, palette);
        }
    }

    /// <summary>
    /// Returns at once when the log workspace panel was never built or is already disposed, so this
    /// is safe to call at any point.
    /// </summary>
    private void ApplyLogWorkspaceTheme(
        MainThemePalette palette)
    {
        if (
            _logWorkspacePanel == null ||
            _logWorkspacePanel.IsDisposed
        )
            return;
        // The log list is recoloured here as well as in the general pass, because this pass also
        // colours the individual items.
        ApplyLogWorkspaceThemeRecursive(
            _logWorkspacePanel,
            palette
        );
        ApplySecondaryButtonTheme(
            _logWorkspaceClearButton,
            palette
        );
        // The text box gets its own null and disposed check, separate from the panel's.
        if (
            _logWorkspaceTextBox != null &&
            !_logWorkspaceTextBox.IsDisposed
        )
        {
            _logWorkspaceTextBox.BackColor =
                palette.LogSurface;
            _logWorkspaceTextBox.ForeColor =
                palette.Text;
        }
    }

    private static void
        ApplyLogWorkspaceThemeRecursive(
            Control parent,
            MainThemePalette palette
        )
    {
        foreach (Control child in parent.Controls)
        {
            // The fore colour set here from the role is separate from the type checks below, so a
            // control can receive both.
            var role = child.Tag as string;
            if (
                role == "log-workspace-title"
            )
                child.ForeColor = palette.Text;
            else if (
                role == "log-workspace-subtitle" ||
                role ==
                    "log-statistics-summary"
            )
                child.ForeColor =
                    palette.TextSecondary;
            // Passes the input, border, text and secondary-text colours for the control to apply
            // to itself.
            if (
                child is
                    AccountNotificationHistoryControl
                    notificationHistory
            )
                notificationHistory.ApplyColors(
                    palette.Input,
                    palette.Border,
                    palette.Text,
                    palette.TextSecondary
                );
            // Each ListViewItem has its own colours, so the list's colours alone do not update
            // rows that already exist.
            if (child is BufferedListView logList)
            {
                logList.BackColor = palette.Input;
                logList.ForeColor = palette.Text;
                logList.SetDarkMode(
                    palette.Background.R < 40
                );
                foreach (
                    ListViewItem item in logList.Items
                )
                {
                    item.BackColor =
                        palette.Input;
                    // Only rows whose text is exactly this literal are dimmed with TextSecondary;
                    // all other rows use the main text colour.
                    item.ForeColor =
                        item.Text ==
                            "집계된 재등록 없음"
                                ? palette.TextSecondary
                                : palette.Text;
                }
            }
            ApplyLogWorkspaceThemeRecursive(
                child,
                palette
            );
        }
    }

    /// <summary>
    /// Walks from the control itself up through every parent and returns true at the first exact,
    /// case-sensitive Tag match. It returns false once it passes the top-level control.
    /// </summary>
    private static bool HasThemeRole(
        Control control,
        string role)
    {
        for (
            Control current = control;
            current != null;
            current = current.Parent
        )
            if (string.Equals(
                    current.Tag as string,
                    role,
                    StringComparison.Ordinal
                ))
                return true;
        return false;
    }
}
