// Stand-in for the vehicle mod's piece controller, which the plug-in finds by name: a vehicle holds
// its pieces as children, so they travel with it, and keeps their stored positions with it.
using System.Collections.Generic;
using UnityEngine;

namespace ValheimVehicles.Controllers
{
    public class VehiclePiecesController : MonoBehaviour
    {
        public List<ZNetView> m_pieces;

        void Awake()
        {
            m_pieces = new List<ZNetView>();
        }

        public void AddNewPiece(ZNetView netView)
        {
            netView.transform.parent = transform;
            m_pieces.Add(netView);
        }

        public void RemovePiece(ZNetView netView)
        {
            m_pieces.Remove(netView);
            netView.transform.parent = null;
        }

        void Update()
        {
            foreach (var piece in m_pieces)
                if (piece != null && piece.IsValid()) piece.GetZDO().SetPosition(piece.transform.position);
        }
    }
}
