/*
 * Holds IPv4 networks parsed from comma-separated text and decides whether an address lies in any
 * of them. Add hands each piece to IPNetwork.Parse and keeps only pieces with a readable address.
 * Contains answers from a per-address cache, which plain hosts without a mask seed as true, before
 * scanning the list and storing the result. ToString writes the list back in a form Parse accepts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace Branoria.MtProxy.Settings
{
  public class AccessAllowList
  {
    public void Add(string addressStr)
    {
      // An empty string yields one empty piece, which parses without an address and is skipped, so
      // an empty setting adds nothing.
      var addresses = addressStr.Split(',');
      foreach( var address in addresses)
      { 
        AddToAllowList(address);
      }
    }

    private void AddToAllowList(String addressStr)
    {
      var network = IPNetwork.Parse(addressStr);
      if( network.IsValid() )
      {
        _allowList.Add(network);
        if( !network.HasSubnetMask() )
        {
          _cache[network.Address] = true;
        }
      }
    }

    public bool Contains(IPAddress address)
    {
      if ( _cache.ContainsKey(address) )
      {
        return _cache[address];
      }
      var allow = _allowList.Any((n) => n.IsBelongsToSameNetwork(address));
      // Both allowed and refused results are cached, so each distinct address is matched against
      // the list once.
      _cache[address] = allow;
      return allow;
    }

    public override string ToString()
    {
      var strBuilder = new StringBuilder();
      foreach (var network in _allowList)
      {
        strBuilder.Append(network.ToString());
        strBuilder.Append(",");
      }
      if (strBuilder.Length > 0)
      {
        strBuilder.Remove(strBuilder.Length - 1, 1);
      }
      return strBuilder.ToString();
    }

    private readonly List<IPNetwork> _allowList = new List<IPNetwork>();
    private readonly Dictionary<IPAddress, bool> _cache = new Dictionary<IPAddress, bool>();
  }

  class IPNetwork
  {
    public IPAddress Address { get; private set; }
    public IPAddress SubnetMask { get; private set; }

    public IPNetwork(IPAddress address, IPAddress subnetMask)
    {
      Address = address;
      SubnetMask = subnetMask;
    }

    static System.Text.RegularExpressions.Regex AddressRegex = new System.Text.RegularExpressions.Regex(@"(\d+\.\d+\.\d+\.\d+)");
    static System.Text.RegularExpressions.Regex SubnetRegex = new System.Text.RegularExpressions.Regex(@"^(\d+)$");

    public static IPNetwork Parse(string networkStr)
    {
      IPAddress address = null;
      IPAddress subnetMask = null;

      var tokens = networkStr.Split('/');

      // The unanchored pattern only needs a dotted quad somewhere in the text; otherwise the
      // address stays null and the network is invalid.
      if (AddressRegex.IsMatch(tokens[0]))
      {
        address = IPAddress.Parse(tokens[0]);
      }

      // A mask is read only when there is exactly one slash; with more, the network keeps no mask
      // and matches just its own address.
      if (tokens.Length == 2)
      {
        if (SubnetRegex.IsMatch(tokens[1]))
        {
          int onNum = Convert.ToInt32(tokens[1]);
          UInt32 subnetMaskAsInt = 0;
          for (int bit = 31; (32 - onNum) <= bit; bit--)
          {
            subnetMaskAsInt |= ((UInt32)1 << bit);
          }
          subnetMask = new IPAddress(new byte[] { (byte)(subnetMaskAsInt >> 24), (byte)(subnetMaskAsInt >> 16), (byte)(subnetMaskAsInt >> 8), (byte)(subnetMaskAsInt >> 0) });
        }
        else if (AddressRegex.IsMatch(tokens[1]))
        {
          subnetMask = IPAddress.Parse(tokens[1]);
        }
      }

      return new IPNetwork(address, subnetMask);
    }

    public bool IsBelongsToSameNetwork(IPAddress other)
    {
      if (Address == null)
      {
        return false;
      }

      if (SubnetMask == null)
      {
        return Address.ToString().Equals(other.ToString());
      }

      byte[] nets = Address.GetAddressBytes();
      byte[] subnets = SubnetMask.GetAddressBytes();
      byte[] others = other.GetAddressBytes();

      for (int i = 0; i < 4; i++)
      {
        nets[i] &= subnets[i];
        others[i] &= subnets[i];

        if (nets[i] != others[i])
        {
          return false;
        }
      }

      return true;
    }

    public override string ToString()
    {
      if (Address == null)
      {
        return "";
      }
      else if (SubnetMask == null)
      {
        return Address.ToString();
      }
      return Address.ToString() + "/" + SubnetMask.ToString();
    }

    public bool IsValid()
    {
      return Address != null;
    }

    public bool HasSubnetMask()
    {
      return SubnetMask != null;
    }
  }
}
