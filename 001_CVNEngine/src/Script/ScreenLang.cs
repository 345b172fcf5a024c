using System.Collections.Generic;

namespace CVNEngine.Script
{
    // the node kinds a screen may contain, and the ones allowed to hold children
    public static class ScreenLang
    {
        /// <summary>
        /// Lookups use the default comparer, so names match case-sensitively; "VBox" is not a kind.
        /// </summary>
        public static readonly HashSet<string> Kinds = new()
        {
            "text","textbutton","imagebutton","button","add","image","frame",
            "window","vbox","hbox","fixed","grid","null","bar","vbar","viewport",
            "key","timer","label","input","imagemap","hotspot","mousearea",
            "side","drag","draggroup",
        };

        /// <summary>
        /// Every container is also listed in Kinds.
        /// </summary>
        public static readonly HashSet<string> Containers = new()
        {
            "button","frame","window","vbox","hbox","fixed","grid","viewport","imagemap","side",
            "drag","draggroup",
        };

        // Style properties. A state prefix selects a state, which is why
        // `idle_color` is accepted in exactly the same places as `color`.
        private static readonly string[] StatePrefixes =
        {
            "selected_idle_", "selected_hover_", "selected_insensitive_",
            "idle_", "hover_", "selected_", "insensitive_", "activate_",
        };

        /// <summary>
        /// Matching is exact and case-sensitive; prefixed forms are resolved by IsProperty.
        /// </summary>
        public static readonly HashSet<string> Properties = new()
        {
            "xpos","ypos","pos","xanchor","yanchor","anchor","xalign","yalign","align",
            "xcenter","ycenter","xycenter","xoffset","yoffset","offset","xsize","ysize","xysize",
            "xmaximum","ymaximum","maximum","xminimum","yminimum","minimum",
            "xfill","yfill","area","xmargin","ymargin","margin","left_margin","right_margin",
            "top_margin","bottom_margin","xpadding","ypadding","padding","left_padding",
            "right_padding","top_padding","bottom_padding","spacing","xspacing","yspacing",
            "box_wrap","box_reverse","transpose","background","foreground","color","size","font",
            "bold","italic","underline","strikethrough","outlines","outline_color","text_align",
            "textalign","line_spacing","min_width","kerning","alpha","zoom","xzoom","yzoom",
            "rotate","layout","idle","hover","selected","insensitive","auto","ground","action",
            "alternate","hovered","unhovered","sensitive","selected_idle","selected_hover",
            "focus_mask","glow","glow_color","glow_size","brightness","keyboard_focus",
            "activate_sound","hover_sound","child","tooltip","mouse","style",
            "style_prefix","style_suffix","id","value","range","changed","bar_vertical",
            "left_bar","right_bar","thumb","bar_invert","mousewheel","draggable","scrollbars",
            "edgescroll","xinitial","yinitial","child_size","pagekeys","arrowkeys","default",
            "length","allow","exclude","prefix","suffix","copypaste","pixel_width","mask",
            "drag_name","droppable","dragged","dropped","drag_raise","drag_snap_back",
            "mouse_drop","clicked","drag_offscreen","idle_child","hover_child",
            "selected_idle_child","selected_hover_child","repeat","modal","zorder","tag","layer",
            "variant","predict","cols","rows","caption","width","height",
        };

        // Whether a line's first word is a style property, with or without state prefixes.
        public static bool IsProperty(string name)
        {
            // A prefix is stripped once, not repeatedly, so compound states such as
            // "selected_idle_" need their own entry. "selected_idle_color" strips to "color",
            // while "selected_" alone leaves "idle_color", which is not in the set. The text_ rule
            // recurses on a strictly shorter name, so it ends; "text_hover_size" passes via
            // "hover_size".
            if (Properties.Contains(name)) return true;
            // a state prefix only counts when it leaves something behind
            foreach (var p in StatePrefixes)
                if (name.StartsWith(p) && name.Length > p.Length && Properties.Contains(name[p.Length..]))
                    return true;
            // text_* styles the text; the glow selectors are accepted as they are
            if (name.StartsWith("text_")      && IsProperty(name[5..])) return true;
            // These two pass on the prefix alone, whatever follows it.
            if (name.StartsWith("hover_glow") || name.StartsWith("idle_glow"))  return true;
            return false;
        }
    }
}
