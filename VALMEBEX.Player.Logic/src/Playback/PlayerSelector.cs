/*
 * Picks the content player for an item by its provider id from a caller-supplied dictionary,
 * throwing when none is registered.
 */
using System;
using System.Collections.Generic;
using VALMEBEX.Player.PluginCommons;

namespace VALMEBEX.Player.Logic.Playback
{
  public class PlayerSelector : BasePlayerSelector
  {
    private Dictionary<object, IContentPlayer> _players;

    public PlayerSelector(Dictionary<object, IContentPlayer> players)
    {
      _players = players; 
    }

    protected override IContentPlayer SelectPlayer(IContentInfo contentInfo)
    {
      IContentPlayer player;
      // Players is the constructor's dictionary itself, so later caller edits change which
      // providers resolve.
      if (!Players.TryGetValue(contentInfo.ProviderId, out player))
      {
        throw new Exception("The playback for " + contentInfo.ProviderId + " is not supported");
      }

      return player;
    }

    public IDictionary<object, IContentPlayer> Players { get { return _players; } }
  }
}
