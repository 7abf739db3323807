/*
 * Finds, for a FaceHit, the nearest set point. It searches each face's StandaloneFace, starting
 * with the hit face, then confirms the point in that face's Raw data under lock(m_cubeManager)
 * before reporting it to the manager. If the point is no longer set or the Dimen has changed, the
 * whole search starts over; if no face yields a candidate, the manager is told the layer is empty.
 */
using System;

namespace CubeData {
    public class AsyncCubeSniffer {
        private CubeManager m_cubeManager;
        private class DataChangedException : Exception {
            public DataChangedException(): base() {
            }
        }

        private class DimenChangedException : Exception {
            public DimenChangedException() : base() {
            }
        }

        private int m_maxFindTime;
        private int m_dimenAtAlgorithmStart;
        private int m_dimenAtAlgorithmStartMan;



        public AsyncCubeSniffer(CubeManager cubeManager) {
            m_cubeManager = cubeManager;
        }

        private bool ProcessCandidateIfSetManualSniffer(IntegratedFace face, Point point) {
            lock (m_cubeManager) {
                Raw rawface = face.Raw;
                // The search ran without the lock, so the Dimen captured at its start is compared
                // here; a change restarts the search.
                if (rawface.Dimen != m_dimenAtAlgorithmStartMan) {
                    throw (new DimenChangedException());
                }

                // A candidate no longer set in Raw returns false, which the caller turns into a
                // restart.
                if (rawface.Get(point) == false) return false;


                FaceHit hit = new FaceHit(m_cubeManager.GetFace(face.FaceIndex), point);
                m_cubeManager.HandleFoundSiteFromManualSniffer(hit);

                return true;
            }
        }

        private void ManualSnifferOnEmptyLayer() {
            m_cubeManager.HandleManualSnifferEmptyLayer();
        }

        public void ManualRequestNearestCube(FaceHit hit) {
            try {
                bool found = false;

                // Retries while candidates go stale or Dimen changes, each time starting again
                // from the hit face.
                while (!found) {
                    try {
                        m_dimenAtAlgorithmStartMan = m_cubeManager.Dimen;
                        for (int i = 0; !found && i < 6; i++) {
                            // Faces are tried in rotation from the hit face: a hit on face 4 gives
                            // 4, 5, 0, 1, 2, 3, and SearchFace starts from the hit's Point on
                            // each.
                            IntegratedFace integratedFace = m_cubeManager.Cube.GetFace((i + hit.Face.FaceIndex) % 6);
                            StandaloneFace face = integratedFace.StandaloneFace;
                            Point? candidate = BitSearching.SearchFace(face, hit.Point);
                            if (candidate != null) {
                                if (ProcessCandidateIfSetManualSniffer(integratedFace, candidate.Value) == true) {
                                    found = true;
                                }
                                else {
                                    throw new DataChangedException();
                                }
                            }
                        }
                        // Sets found to leave the loop even though no point was found.
                        if (!found) {
                            found = true;
                            ManualSnifferOnEmptyLayer();
                        }
                    }
                    catch (DimenChangedException) {
                    }
                    catch (DataChangedException) {
                    }
                }

            }
            catch (MailboxDecomissionedException) {
                return;
            }
            catch (System.Threading.ThreadAbortException) {
                return;
            }
            catch (Exception) {
                return;
            }
        }
    }
}
