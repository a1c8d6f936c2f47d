/*
 * Picks which sidebar entry a controller highlights, using each entry's key and screen position.
 * ControllerFocusMemory falls back through the remembered key and its parent when the list is
 * rebuilt. ControllerFocus.Move steps to the nearest entry in a direction and wraps vertically.
 */
using System;
using System.Collections.Generic;

namespace LinkedStorage
{
    internal enum SidebarDirection { Up, Down, Left, Right }

    internal sealed class ControllerFocusMemory
    {
        internal string Key, Parent, BeforeHide; internal bool Sidebar;
        internal void Focus(string key, string parent) { Key = key; Parent = parent; Sidebar = true; }
        internal string Resolve(List<ControllerNode> nodes)
        {
            if (nodes.Exists(n => n.Key == Key)) return Key;
            if (Parent != null && nodes.Exists(n => n.Key == Parent)) return Parent;
            // Fallback order is the remembered key, then its parent, then the Reset button, then
            // the first node; the result is null only for an empty list.
            return nodes.Exists(n => n.Key == "button:Reset") ? "button:Reset" : nodes.Count > 0 ? nodes[0].Key : null;
        }
    }

    internal sealed class ControllerNode
    {
        internal string Key; internal float X, Y;
        internal ControllerNode(string key, float x, float y) { Key = key; X = x; Y = y; }
    }

    internal static class ControllerFocus
    {
        internal static string Move(List<ControllerNode> nodes, string key, SidebarDirection direction)
        {
            var current = nodes.Find(n => n.Key == key);
            if (current == null) return nodes.Count > 0 ? nodes[0].Key : null;
            bool horizontal = direction == SidebarDirection.Left || direction == SidebarDirection.Right;
            bool positive = direction == SidebarDirection.Right || direction == SidebarDirection.Up;
            ControllerNode best = null;
            double bestScore = double.MaxValue;
            foreach (var candidate in nodes)
            {
                if (ReferenceEquals(candidate, current)) continue;
                float dx = candidate.X - current.X, dy = candidate.Y - current.Y;
                float directed = horizontal ? dx : dy;
                // A candidate must lie more than 2 units along the direction, with Up meaning
                // larger Y; horizontal moves also need rows within 5 units.
                if (positive ? directed <= 2f : directed >= -2f) continue;
                if (horizontal && Math.Abs(dy) > 5f) continue;
                // Row distance is weighted by 1000 so the nearest row wins first: moving Up from
                // (0,0), a node at (10,20) scores 20010 and beats (0,40) at 40000.
                double score = horizontal ? Math.Abs(dx) : Math.Abs(dy) * 1000f + Math.Abs(dx);
                if (score < bestScore) { bestScore = score; best = candidate; }
            }
            if (best != null) return best.Key;
            // Vertical moves wrap: Up takes the lowest-Y node and Down the highest, nearest in X,
            // and this can be the current node.
            if (horizontal) return null;
            foreach (var candidate in nodes)
            {
                double score = (positive ? candidate.Y : -candidate.Y) * 1000f + Math.Abs(candidate.X - current.X);
                if (score < bestScore) { bestScore = score; best = candidate; }
            }
            return best != null ? best.Key : key;
        }
    }
}
