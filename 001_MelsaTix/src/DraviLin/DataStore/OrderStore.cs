/*
 * Declares an empty obsolete class holding no state or behavior.
 */
using DraviLin.Model;
using System;

namespace DraviLin.DataStore
{
    [Obsolete]
    public class OrderStore
    {
    }
}
