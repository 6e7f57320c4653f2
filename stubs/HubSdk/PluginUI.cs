// Stand-in for the hub's plug-in SDK: what a plug-in tells the hub about itself and the UI it shows,
// and what the hub hands it on a click or a user event.
using System;
using System.Collections.Generic;

namespace Intel.CFC.Plugin
{
    public class PluginInfo
    {
        public string Name { get; set; }
        public Guid Id { get; set; }
        public string Description { get; set; }
        public string Company { get; set; }
        public string Copyright { get; set; }
    }

    public class PluginUI
    {
        public PluginInfo pluginInfo { get; set; }
        public List<PluginUIElementGroup> Groups { get; set; }
    }

    public class PluginUIElementGroup
    {
        public string GroupName { get; set; }
        public string Description { get; set; }
        public byte[] ImageBytes { get; set; }
        public int IndicatorCount { get; set; }
        public List<PluginUIElement> UIElements { get; set; }
    }

    public enum UIElementType
    {
        Label
    }

    public class PluginUIElement
    {
        public Guid ElementId { get; set; }
        public UIElementType ElementType { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public byte[] ImageBytes { get; set; }

        public PluginUIElement()
        {
        }

        public PluginUIElement(Guid elementId, UIElementType elementType, string name, string description, byte[] imageBytes)
        {
            ElementId = elementId;
            ElementType = elementType;
            Name = name;
            Description = description;
            ImageBytes = imageBytes;
        }
    }

    public class UIEventArgs : EventArgs
    {
        public Guid ElementId { get; set; }
    }

    public class HubUser
    {
        public bool isPresenting { get; set; }
    }

    public class UserEventArgs : EventArgs
    {
        public List<HubUser> CurrentUsers { get; set; } = new List<HubUser>();
    }
}
