/*
 * Adapts the syntax editor control to the IEditorFontAndColors interface. The font passes straight
 * through to the control, and each color property maps to one named highlighting style of the
 * language loaded in the control. Getters copy a style's foreground, background, bold and italic
 * into a new SyntaxColors, and setters write all four back through the same name lookup. Because a
 * getter returns a fresh object, changing its fields alters nothing on screen; the value must be
 * assigned back to the property. The Default setter also repaints the renderer's margin and
 * background fills.
 */
using PowerGui.AddOn.Interfaces;
using Quest.PowerGUI;
using Quest.PowerGUI.ScriptEditor.Shared;
using System;
using System.Drawing;
using ActiproSoftware.ComponentModel;
using ActiproSoftware.Drawing;
using ActiproSoftware.SyntaxEditor;

namespace PowerGui.AddOn.Impl
{
    class EditorFontsAndColors : IEditorFontAndColors
    {
        /// <summary>
        /// Every member reads and writes this control's Font or its Language.HighlightingStyles.
        /// </summary>
        private readonly PSSyntaxEditorControl _psControl;

        /// <summary>
        /// Style keys looked up by name in the language's highlighting style collection; each must
        /// match a style name defined in the language loaded into the control.
        /// </summary>
        private static class PowerGuiColors
        {
            public const string ReservedWordStyle = "ReservedWordStyle";
            public const string OperatorStyle = "OperatorStyle";
            public const string OperatorWordStyle = "OperatorWordStyle";
            public const string VariableStyle = "VariableStyle";
            public const string CmdletStyle = "CmdletStyle";
            public const string NetClassStaticStyle = "NetClassStaticStyle";
            public const string NetClassStaticMethodStyle = "NetClassStaticMethodStyle";
            public const string CmdletParamStyle = "CmdletParamStyle";
            public const string NumberStyle = "NumberStyle";
            public const string StringDelimiterStyle = "StringDelimiterStyle";
            public const string StringDefaultStyle = "StringDefaultStyle";
            public const string CommentDelimiterStyle = "CommentDelimiterStyle";
            public const string CommentDefaultStyle = "CommentDefaultStyle";
            public const string AutoVars = "AutoVars";
            public const string FunctionStyle = "FunctionStyle";
            public const string DefaultStyle = "DefaultStyle";
        }

        /// <summary>
        /// The control should already have its language loaded, because every color property looks
        /// up styles in it.
        /// </summary>
        public EditorFontsAndColors(PSSyntaxEditorControl psControl)
        {
            _psControl = psControl;
        }

        public Font Font
        {
            // The font is not stored here; the control's own font is read and written.
            get { return _psControl.Font; }
            set { _psControl.Font = value; }
        }

        /// <summary>
        /// Setting a value replaces the style's colors and both flags together, so to change one of
        /// them, read the value, adjust it and assign it back.
        /// </summary>
        public SyntaxColors ReservedKeyWord
        {
            get
            {
                return GetSyntaxColors(PowerGuiColors.ReservedWordStyle);
            }
            set
            {
                SetSyntaxColor(value, PowerGuiColors.ReservedWordStyle);
            }
        }

        public SyntaxColors Operator
        {
            get
            {
                return GetSyntaxColors(PowerGuiColors.OperatorStyle);
            }
            set
            {
                SetSyntaxColor(value, PowerGuiColors.OperatorStyle);
            }
        }
        public SyntaxColors OperatorWord
        {
            get
            {
                return GetSyntaxColors(PowerGuiColors.OperatorWordStyle);
            }
            set
            {
                SetSyntaxColor(value, PowerGuiColors.OperatorWordStyle);
            }
        }
        public SyntaxColors Variable
        {
            get
            {
                return GetSyntaxColors(PowerGuiColors.VariableStyle);
            }
            set
            {
                SetSyntaxColor(value, PowerGuiColors.VariableStyle);
            }
        }
        public SyntaxColors Cmdlet
        {
            get
            {
                return GetSyntaxColors(PowerGuiColors.CmdletStyle);
            }
            set
            {
                SetSyntaxColor(value, PowerGuiColors.CmdletStyle);
            }
        }
        public SyntaxColors DotNetStaticClass
        {
            get
            {
                return GetSyntaxColors(PowerGuiColors.NetClassStaticStyle);
            }
            set
            {
                SetSyntaxColor(value, PowerGuiColors.NetClassStaticStyle);
            }
        }
        public SyntaxColors DotNetStaticClassMethod
        {
            get
            {
                return GetSyntaxColors(PowerGuiColors.NetClassStaticMethodStyle);
            }
            set
            {
                SetSyntaxColor(value, PowerGuiColors.NetClassStaticMethodStyle);
            }
        }
        public SyntaxColors CmdletParameters
        {
            get
            {
                return GetSyntaxColors(PowerGuiColors.CmdletParamStyle);
            }
            set
            {
                SetSyntaxColor(value, PowerGuiColors.CmdletParamStyle);
            }
        }
        public SyntaxColors Number
        {
            get
            {
                return GetSyntaxColors(PowerGuiColors.NumberStyle);
            }
            set
            {
                SetSyntaxColor(value, PowerGuiColors.NumberStyle);
            }
        }

        public SyntaxColors StringDelimeter
        {
            get
            {
                return GetSyntaxColors(PowerGuiColors.StringDelimiterStyle);
            }
            set
            {
                SetSyntaxColor(value, PowerGuiColors.StringDelimiterStyle);
            }
        }
        public SyntaxColors String
        {
            get
            {
                return GetSyntaxColors(PowerGuiColors.StringDefaultStyle);
            }
            set
            {
                SetSyntaxColor(value, PowerGuiColors.StringDefaultStyle);
            }
        }

        public SyntaxColors CommentDelimeter
        {
            get
            {
                return GetSyntaxColors(PowerGuiColors.CommentDelimiterStyle);
            }
            set
            {
                SetSyntaxColor(value, PowerGuiColors.CommentDelimiterStyle);
            }
        }
        public SyntaxColors Comment
        {
            get
            {
                return GetSyntaxColors(PowerGuiColors.CommentDefaultStyle);
            }
            set
            {
                SetSyntaxColor(value, PowerGuiColors.CommentDefaultStyle);
            }
        }

        public  SyntaxColors AutoVars
        {
            get
            {
                return GetSyntaxColors(PowerGuiColors.AutoVars);
            }
            set
            {
                SetSyntaxColor(value, PowerGuiColors.AutoVars);
            }
        }
        public SyntaxColors Function
        {
            get
            {
                return GetSyntaxColors(PowerGuiColors.FunctionStyle);
            }
            set
            {
                SetSyntaxColor(value, PowerGuiColors.FunctionStyle);
            }
        }
        public SyntaxColors Default
        {
            get
            {
                return GetSyntaxColors(PowerGuiColors.DefaultStyle);
            }
            set
            {
                // The style is updated first. The fills below are applied only when the control's
                // resolved renderer is the VisualStudio2005 type; other renderers get the style
                // change alone.
                SetSyntaxColor(value, PowerGuiColors.DefaultStyle);
                if (_psControl.RendererResolved is VisualStudio2005SyntaxEditorRenderer vs)
                {
                    // Text area, margins, scroll bar block and splitter all take the default
                    // background color, e.g. a black default background turns all eight fills
                    // black.
                    vs.TextAreaBackgroundFill = new SolidColorBackgroundFill(value.BackgroundColor);
                    vs.LineNumberMarginBackgroundFill = new SolidColorBackgroundFill(value.BackgroundColor);
                    vs.ScrollBarBlockBackgroundFill = new SolidColorBackgroundFill(value.BackgroundColor);
                    vs.UserMarginBackgroundFill = new SolidColorBackgroundFill(value.BackgroundColor);
                    vs.WordWrapMarginBackgroundFill = new SolidColorBackgroundFill(value.BackgroundColor);
                    vs.SplitterBackgroundFill = new SolidColorBackgroundFill(value.BackgroundColor);
                    vs.SelectionMarginBackgroundFill = new SolidColorBackgroundFill(value.BackgroundColor);
                    vs.IndicatorMarginBackgroundFill = new SolidColorBackgroundFill(value.BackgroundColor);
                }
            }
        }

        /// <summary>
        /// Finds the style by name and builds a snapshot of it. Bold and italic are true only when
        /// the style holds DefaultableBoolean.True, so a style left at its default value reads as
        /// false.
        /// </summary>
        private SyntaxColors GetSyntaxColors(string colorName)
        {
            var index = _psControl.Language.HighlightingStyles.IndexOf(colorName);
            var style = _psControl.Language.HighlightingStyles[index];
            return new SyntaxColors(style.ForeColor, style.BackColor, style.Bold == DefaultableBoolean.True,
                                    style.Italic == DefaultableBoolean.True);
        }
        /// <summary>
        /// Writes foreground, background and both flags. The flags become explicit True or False,
        /// so after any set the style no longer inherits bold or italic from its default, even if
        /// the value did not change.
        /// </summary>
        private void SetSyntaxColor(SyntaxColors colors, string colorName)
        {
            var index = _psControl.Language.HighlightingStyles.IndexOf(colorName);
            var style = _psControl.Language.HighlightingStyles[index];
            style.ForeColor = colors.ForegroundColor;
            style.BackColor = colors.BackgroundColor;
            style.Bold = colors.Bold ? DefaultableBoolean.True : DefaultableBoolean.False;
            style.Italic= colors.Italic ? DefaultableBoolean.True : DefaultableBoolean.False;
        }
    }
}
