/*
 * Builds a bindable tree of building acoustics objects for a WPF tree view. One constructor wraps
 * a single Room, Partition or other object as a node and picks its type, title and icon. The other
 * makes a group node from an observable collection, wraps each element as a child, and subscribes
 * to the collection so Subnodes follow later adds, removes and resets. Wrapped objects are watched
 * through PropertyChanged so a renamed room updates its node title. Recursive searches find
 * partition and room nodes, and right-clicks are raised on the nearest group root so one
 * subscription covers every node beneath it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;

using PRIROLOR.Platform.Presentation.WPFStyles;

using MvvmCross.Commands;
using MvvmCross.ViewModels;

using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.BKOxyPlot;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.WPF.Helpers;


namespace DORRIBEX.Shared.WPF.Models
{
    /// <summary>
    /// Carries the node that was right-clicked; the event's sender is the node whose
    /// OnRightClickEvent was called.
    /// </summary>
    public class RightClickEventEventArgs : EventArgs
    {
        public TreeViewNode Node { get; set; }

        public RightClickEventEventArgs(TreeViewNode node)
        {
            Node = node;
        }
    }

    public class TreeViewNode : MvxNotifyPropertyChanged
    {
        #region fields

        /// <summary>
        /// Keeps Subnodes in step with the bound model collection: adds wrap new items, removes
        /// match by NodeObject reference, and a reset rebuilds the nodes from the collection and
        /// shows the closed folder icon.
        /// </summary>
        private void OnCollectionChanged(object sender,NotifyCollectionChangedEventArgs e) 
        { 
            // Only Add, Remove and Reset are handled; Replace and Move leave Subnodes as they are.
            if (e.Action == NotifyCollectionChangedAction.Add) 
                { 
                    foreach (var newItem in e.NewItems) 
                    { 
                        var node = new TreeViewNode(newItem, this); 
                        
                        Subnodes.Add(node); 
                    } 
                } 
            else if (e.Action == NotifyCollectionChangedAction.Remove) 
                { 
                    foreach (var oldItem in e.OldItems) 
                    { 
                        // Matching uses reference equality on object, so only the very instance
                        // removed from the collection finds its node; an item without a node is
                        // skipped.
                        var node = Subnodes.FirstOrDefault(node => node.NodeObject == oldItem);
                        
                        if (node != null) 
                            Subnodes.Remove(node); 
                    } 
                } 
            else if (e.Action== NotifyCollectionChangedAction.Reset) 
                { 
                    Icon = BKIcons.Folder;

                    Subnodes.Clear(); 

                    // The sender is the collection that raised the event, so the children are
                    // rebuilt from its current contents, each wrapped with this node as parent.
                    if (sender is System.Collections.IEnumerable items)
                        foreach (var item in items)
                            Subnodes.Add(new TreeViewNode(item, this));
                }
        }

        private ImageSource _icon;

        private bool _isEditing;
        private bool _isEmphasized;
        private bool _isExpanded;

        /// <summary>
        /// Set only through NodeObject, whose setter also loads the title and icon.
        /// </summary>
        private object _nodeObject;

        private string _title;

        /// <summary>
        /// Created lazily by the command properties below.
        /// </summary>
        private MvxCommand<BKTextBox> _nodeDoubleClickCommand;
        private MvxCommand _confirmEditingCommand;
        private MvxCommand _cancelEditingCommand;

        /// <summary>
        /// Backing field for CanDrop, which unlike most properties here goes through SetProperty.
        /// </summary>
        private bool _CanDrop;
        #endregion fields

        /// <summary>
        /// Raised only on the node found by RootNode, so listeners subscribe on group nodes such as
        /// Rooms or SPC, not on each leaf.
        /// </summary>
        public event EventHandler<RightClickEventEventArgs> RightClickEvent;

        #region Properties

        public object NodeObject
        {
            get
            {
                return _nodeObject;
            }
            // LoadBAObject runs before PropertyChanged is raised, so listeners of NodeObject
            // already see the new Title and Icon.
            private set
            {
                _nodeObject = value;
                LoadBAObject();
                RaisePropertyChanged(nameof(NodeObject));
            }
        }

        /// <summary>
        /// Decides whether IsExpanded may change and where the RootNode walk stops.
        /// </summary>
        public NodeType Type { get; set; }

        /// <summary>The result view shown for this node; the building acoustics app resets it for the room background node.</summary>
        public object ResultView { get; set; }

        /// <summary>
        /// Null for a top node; children receive this node as parent when they are created.
        /// </summary>
        public TreeViewNode ParentNode { get; }

        public bool Editable { get; }

        /// <summary>
        /// Unlike SetProperty, this setter raises PropertyChanged on every assignment, even of the
        /// same value; IsEditing, Icon and IsEmphasized behave the same way.
        /// </summary>
        public string Title
        {
            get
            {
                return _title;
            }
            set
            {
                _title = value;
                RaisePropertyChanged(nameof(Title));
            }
        }

        public bool IsEditing
        {
            get
            {
                return _isEditing;
            }
            set
            {
                _isEditing = value;
                RaisePropertyChanged(nameof(IsEditing));
            }
        }

        public ImageSource Icon
        {
            get
            {
                return _icon;
            }
            set
            {
                _icon = value;
                RaisePropertyChanged(nameof(Icon));
            }
        }

        public MvxCommand<BKTextBox> NodeDoubleClickCommand
        {
            // Each command is created on first read, and the same instance is returned afterwards.
            get => _nodeDoubleClickCommand ?? (_nodeDoubleClickCommand = new MvxCommand<BKTextBox>(NodeDoubleClicked));
        }


        public MvxCommand ConfirmEditingCommand
        {
            get => _confirmEditingCommand ?? (_confirmEditingCommand = new MvxCommand(ConfirmEditing));
        }

        public MvxCommand CancelEditingCommand
        {
            get => _cancelEditingCommand ?? (_cancelEditingCommand = new MvxCommand(CancelEditing));
        }

        /// <summary>
        /// Assigned only inside the constructors; the collection handler mutates the existing
        /// instance, so bindings to it stay valid.
        /// </summary>
        public MvxObservableCollection<TreeViewNode> Subnodes { get; private set; }
        /// <summary>
        /// Group nodes from the collection constructor start emphasized; nodes wrapping a single
        /// object start not emphasized.
        /// </summary>
        public bool IsEmphasized
        {
            get
            {
                return _isEmphasized;
            }
            set
            {
                _isEmphasized = value;
                RaisePropertyChanged(nameof(IsEmphasized));

            }
        }

        public bool IsExpanded
        {
            get
            {
                return _isExpanded;
            }
            set
            {
                // Room and Partition nodes ignore the assignment, so they stay collapsed and keep
                // their own icon instead of a folder icon.
                if (Type == NodeType.Room || Type == NodeType.Partition)
                    return;

                _isExpanded = value;
                RaisePropertyChanged(nameof(IsExpanded));

                // Other nodes swap between the open and closed folder icons to match the new
                // state.
                Icon = IsExpanded ? BKIcons.Open : BKIcons.Folder;
            }
        }

        /// <summary>
        /// Order matters: NodeObject is set first, which runs LoadBAObject for title, icon and
        /// PropertyChanged subscription. The switch below then fixes Type and may overwrite the
        /// icon.
        /// </summary>
        public TreeViewNode(object nodeObject, TreeViewNode parentNode)
        {
            ParentNode = parentNode;

            NodeObject = nodeObject;

            Editable = false;
            IsEditing = false;

            switch (nodeObject)
            {
                case Room r:
                    Type = NodeType.Room;
                    Icon = Icons.GetImageSourceFromNodeTypeName(IconsTypes.Room);
                    break;
                case Partition p:
                    Type = NodeType.Partition;
                    if (nodeObject is Partition partition)
                    {
                        switch (partition.TestType)
                        {
                            case SuppTask.Airborne:
                                Icon = Icons.GetImageSourceFromNodeTypeName(IconsTypes.Airborne);
                                break;
                            case SuppTask.Impact:
                                Icon = Icons.GetImageSourceFromNodeTypeName(IconsTypes.Impact);
                                break;
                            case SuppTask.Facade:
                                Icon = Icons.GetImageSourceFromNodeTypeName(IconsTypes.Facade);
                                break;
                            case SuppTask.RoomBckMeasurement:
                                Icon = Icons.GetImageSourceFromNodeTypeName(IconsTypes.RoomBckMeasurement);
                                break;
                            case SuppTask.SPC:
                                Icon = Icons.GetImageSourceFromNodeTypeName(IconsTypes.SPC);
                                break;
                        }
                    }
                    break;
                // An object that is neither a Room nor a Partition becomes NodeType.Node with the
                // folder icon, replacing any icon LoadBAObject chose for it.
                default:
                    Type = NodeType.Node;
                    Icon = BKIcons.Folder;
                    break;
            }

            IsEmphasized = false;
            // Wrapped objects get no children here; only the collection constructor fills
            // Subnodes.
            Subnodes = new MvvmCross.ViewModels.MvxObservableCollection<TreeViewNode>();
            
        }

        public bool CanDrop
        {
            get => _CanDrop;
            set => SetProperty(ref _CanDrop, value);
        }

        /// <summary>
        /// Group node over a model collection. The collection must be an MvxObservableCollection of
        /// Room for Rooms, or of Partition for Airborne, Impact, Facade, RoomBackground and SPC.
        /// Any other collection type or NodeType, Partitions included, gives an empty node with no
        /// subscription.
        /// </summary>
        public TreeViewNode(object collection, string title, NodeType nodeType, TreeViewNode parentNode)
        {
            ParentNode = parentNode;

            Title = title ?? "";

            IsEmphasized = true;
            Icon = BKIcons.Folder;

            Type = nodeType;

            switch (nodeType)
            {


                case NodeType.Rooms:
                    if (collection is MvvmCross.ViewModels.MvxObservableCollection<Room> rooms)
                    {
                        // Children get this node as parent, so their RootNode walk and
                        // right-clicks end at or pass through here.
                        Subnodes = new MvvmCross.ViewModels.MvxObservableCollection<TreeViewNode>(
                            rooms?.Select(BaObject => new TreeViewNode(BaObject, this)));

                        // Subscribing after the initial fill means later changes are applied by
                        // OnCollectionChanged, and the first elements are not added twice.
                        rooms.CollectionChanged += OnCollectionChanged;
                    }
                    break;
                case NodeType.Airborne:
                case NodeType.Impact:
                case NodeType.Facade:
                    if (collection is MvvmCross.ViewModels.MvxObservableCollection<Partition> partitions)
                    {
                        Subnodes = new MvvmCross.ViewModels.MvxObservableCollection<TreeViewNode>(
                            partitions?.Select(BaObject => new TreeViewNode(BaObject, this)));

                        partitions.CollectionChanged += OnCollectionChanged;
                    }
                    break;
                case NodeType.RoomBackground:
                    if (collection is MvvmCross.ViewModels.MvxObservableCollection<Partition> roomBckMeasurements)
                    {
                        Subnodes = new MvvmCross.ViewModels.MvxObservableCollection<TreeViewNode>(
                            roomBckMeasurements?.Select(BaObject => new TreeViewNode(BaObject, this)));

                        roomBckMeasurements.CollectionChanged += OnCollectionChanged;
                    }
                    break;
                case NodeType.SPC:
                    if (collection is MvvmCross.ViewModels.MvxObservableCollection<Partition> spcMeasurement)
                    {
                        Subnodes = new MvvmCross.ViewModels.MvxObservableCollection<TreeViewNode>(
                            spcMeasurement?.Select(BaObject => new TreeViewNode(BaObject, this)));

                        spcMeasurement.CollectionChanged += OnCollectionChanged;
                    }
                    break;
            }

            // Keeps Subnodes non-null so the recursive methods can read Count without a null
            // check.
            if (Subnodes == null)
                Subnodes = new MvvmCross.ViewModels.MvxObservableCollection<TreeViewNode>();
        }


        #endregion Properties

        #region Methods

        /// <summary>
        /// Expands, depth first, each node that has children; leaves get false, which Room and
        /// Partition nodes ignore anyway.
        /// </summary>
        public void ExpandAll()
        {
            if (Subnodes.Count > 0)
            {
                IsExpanded = true;

                foreach (var node in Subnodes)
                    node.ExpandAll();
            }
            else IsExpanded = false;
        }

        /// <summary>
        /// Depth-first search in Subnodes order that returns the first leaf whose Type is
        /// Partition. A node with children is not returned itself, and null means none was found.
        /// </summary>
        public TreeViewNode FindFirstPartition()
        {
            if (Subnodes.Count > 0)
            {
                foreach (var node in Subnodes)
                {
                    var partition = node.FindFirstPartition();

                    if (partition != null)
                        return partition;
                }
            }
            else if (Type == NodeType.Partition)
                return this;

            return null;
        }

        /// <summary>
        /// The ID is checked one level up: a Partition leaf returns itself whatever its ID, and the
        /// caller accepts it only if PartitionID matches. For children with IDs 3 and 5, searching
        /// for 5 rejects the first leaf and returns the second. Called directly on a leaf, it
        /// returns that leaf without a check, so searches start from a node with children.
        /// </summary>
        public TreeViewNode FindPartitionNode(int partitionId)
        {
            if (Subnodes.Count > 0)
            {
                foreach (var node in Subnodes)
                {
                    var partition = node.FindPartitionNode(partitionId);

                    if (partition?.NodeObject is Partition partitionObject && partitionObject.PartitionID == partitionId)
                        return partition;
                }
            }
            else if (Type == NodeType.Partition)
                return this;

            return null;
        }

        /// <summary>
        /// Same pattern as FindPartitionNode, comparing RoomID on Room leaves; null when no room
        /// matches.
        /// </summary>
        public TreeViewNode FindRoomNode(int roomID)
        {
            if (Subnodes.Count > 0)
            {
                foreach (var node in Subnodes)
                {
                    var partition = node.FindRoomNode(roomID);

                    if (partition?.NodeObject is Room roomObject && roomObject.RoomID == roomID)
                        return partition;
                }
            }
            else if (Type == NodeType.Room)
                return this;

            return null;
        }

        public void OnRightClickEvent(TreeViewNode selectedNode)
        {
            // Events go to the nearest group root; without one the click is dropped.
            TreeViewNode root = RootNode;

            if (root == null) 
                return;

            // The sender is this node and the args carry selectedNode, which can differ from it.
            root.RightClickEvent?.Invoke(this, new RightClickEventEventArgs(selectedNode));
        }
        #endregion Methods

        #region Private Properties

        private TreeViewNode RootNode
        {
            get
            {
                // Stops at the first self-or-ancestor of type Partitions, Rooms, RoomBackground or
                // SPC. Airborne, Impact and Facade groups pass the walk on to their parent, and it
                // yields null at the top if nothing matches.
                if (Type == NodeType.Partitions|| Type==NodeType.Rooms || Type == NodeType.RoomBackground || Type == NodeType.SPC)
                    return this;

                return ParentNode?.RootNode;
            }
        }
        #endregion Private Properties

        #region Private Methods

        private void NodeObjectChanged(object sender, PropertyChangedEventArgs e)
        {
            // Reacts only to a property named like Room.Name, whatever the wrapped model; other
            // property changes leave the title as it is.
            if (e.PropertyName == nameof(Room.Name))
            {
                // A Room takes its Name directly, a Partition its ToString text; other models keep
                // their title.
                if (NodeObject is Room room)
                    Title = room.Name;
                else if (NodeObject is Partition partition)
                    Title = partition.ToString();
            }
        }

        /// <summary>
        /// Sets the title and icon by the wrapped object's runtime type and subscribes to its
        /// PropertyChanged. Removing the handler before adding it keeps one subscription per node
        /// even if the method runs again for the same object. The branches are tested in order, so
        /// the first matching type wins.
        /// </summary>
        private void LoadBAObject()
        {
            if (NodeObject is Room r)
            {
                Title = r.ToString();
                Icon = Icons.GetImageSourceFromNodeTypeName(IconsTypes.Room);
                r.PropertyChanged -= NodeObjectChanged;
                r.PropertyChanged += NodeObjectChanged;
            }
            else if (NodeObject is Partition p)
            {
                Title = p.ToString();
                // A TestType outside these five cases leaves the icon unchanged.
                switch (p.TestType)
                {
                    case SuppTask.Airborne:
                        Icon = Icons.GetImageSourceFromNodeTypeName(IconsTypes.Airborne);
                        break;
                    case SuppTask.Impact:
                        Icon = Icons.GetImageSourceFromNodeTypeName(IconsTypes.Impact);
                        break;
                    case SuppTask.Facade:
                        Icon = Icons.GetImageSourceFromNodeTypeName(IconsTypes.Facade);
                        break;
                    case SuppTask.RoomBckMeasurement:
                        Icon = Icons.GetImageSourceFromNodeTypeName(IconsTypes.RoomBckMeasurement);
                        break;
                    case SuppTask.SPC:
                        Icon = Icons.GetImageSourceFromNodeTypeName(IconsTypes.SPC);
                        break;
                }

                p.PropertyChanged -= NodeObjectChanged;
                p.PropertyChanged += NodeObjectChanged;
            }
            else if (NodeObject is BckPartition bckPartition)
            {
                Title = bckPartition.ToString();
                Icon = Icons.GetImageSourceFromNodeTypeName(IconsTypes.RoomBckMeasurement);

                bckPartition.PropertyChanged -= NodeObjectChanged;
                bckPartition.PropertyChanged += NodeObjectChanged;
            }
            else if (NodeObject is SPCPartition spcPartition)
            {
                Title = spcPartition.ToString();
                Icon = Icons.GetImageSourceFromNodeTypeName(IconsTypes.SPC);

                spcPartition.PropertyChanged -= NodeObjectChanged;
                spcPartition.PropertyChanged += NodeObjectChanged;
            }
        }

        #endregion Private Methods

        #region Commands

        private void NodeDoubleClicked(BKTextBox textBox)
        {
            // The text box argument is not used; edit mode starts only when Editable is true.
            if (Editable)
                IsEditing = true;
        }

        /// <summary>
        /// Confirm and cancel both only clear IsEditing.
        /// </summary>
        private void ConfirmEditing()
        {
            IsEditing = false;
        }

        private void CancelEditing()
        {
            IsEditing = false;
        }

        #endregion Commands
    }
}
