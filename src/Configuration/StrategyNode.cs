/*
 * Defines a tree node: IsFolder separates folders from other nodes, Children yields the sub-nodes,
 * and the three strategy properties carry a node's settings; UserMustModify is a flag on each
 * node.
 */
using System;
using System.Collections.Generic;

namespace CyleNia.ZenbeLio.Configuration
{
    public interface StrategyNode
    {
        bool IsFolder();
        String Name { get; }
        String Description { get; }
        String Icon { get; }
        PrepairedStrategy PrepairedStrategy { get; }
        AlertStrategy AlertStrategy { get; }
        TopListStrategy TopListStrategy { get; }
        
        IEnumerable<StrategyNode> Children { get; }

        Boolean UserMustModify { get; }
    }
}
