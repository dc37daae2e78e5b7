/*
 * Client copy of one NPC: keeps its type and identifier and feeds each server position update to
 * its NPCBody. It asks NPCManagerInternal to remove it once the value from the body's
 * UpdateVisualPosition exceeds the saved NPCUpdateTimeout.
 */
using General.GameEvents;
using Welremex;
using UnityEngine;

namespace NPC {
    internal class NPCBase{

        private NPCBody body;
        private NPCType type;
        private NPCIdentifier identifier;

        
        public NPCBase(NPCType type, NPCIdentifier id, Vector3 pos) {
            this.type = type;
            this.body = new NPCBody(type);
            // The body starts with three identical samples at the spawn position and a zero
            // direction before any server update arrives.
            body.AddUpdate(new Vector3Double(pos), Vector3.zero);
            body.AddUpdate(new Vector3Double(pos), Vector3.zero);
            body.AddUpdate(new Vector3Double(pos), Vector3.zero);
            identifier = id;
        }


        public NPCBody GetBody() {
            return body;
        }
        public void OnDiscard() {
            body.OnDiscard();
        }
        public void OnRagdoll() {
            body.OnRagdoll();
        }

        /// <summary>
        /// The body's type is reset only on an actual change; the two overloads differ only in
        /// passing a direction or a rotation.
        /// </summary>
        public void Update(NPCType type, Vector3 pos, Vector3 direction) {
            if (this.type != type) {
                this.type = type;
                body.SetType(type);
            }

            body.AddUpdate(new Vector3Double(pos), direction);
        }

        public void Update(NPCType type, Vector3 pos, Quaternion rotation) {
            if (this.type != type) {
                this.type = type;
                body.SetType(type);
            }

            body.AddUpdate(new Vector3Double(pos), rotation);
        }
        public void UpdateVisualPosition() {
            if (body.UpdateVisualPosition() > SavedVariables.Get.NPCUpdateTimeout) {
                // Removal is deferred to the next frame rather than done during this update.
                NPCManagerInternal.RemoveNextFrame(identifier);
            }
        }

    }
}
