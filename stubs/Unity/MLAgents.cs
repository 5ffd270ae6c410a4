// Stand-in for Unity ML-Agents: the agent loop without the Python trainer or a model runner, so each step's
// actions come from Heuristic. An episode begins when the agent is enabled and again after EndEpisode.
using System.Collections.Generic;
using Unity.MLAgents.Actuators;
using Unity.MLAgents.Sensors;
using UnityEngine;

namespace Unity.MLAgents.Sensors
{
    public class VectorSensor
    {
        public readonly List<float> observations = new List<float>();

        public void AddObservation(float observation) => observations.Add(observation);

        public void AddObservation(Vector3 observation)
        {
            observations.Add(observation.x);
            observations.Add(observation.y);
            observations.Add(observation.z);
        }
    }
}

namespace Unity.MLAgents.Actuators
{
    public struct ActionSegment<T> where T : struct
    {
        readonly T[] array;

        public ActionSegment(T[] array) { this.array = array; }

        public T this[int index]
        {
            get { return array[index]; }
            set { array[index] = value; }
        }
    }

    public readonly struct ActionBuffers
    {
        public ActionSegment<float> ContinuousActions { get; }

        public ActionBuffers(float[] continuousActions) { ContinuousActions = new ActionSegment<float>(continuousActions); }
    }
}

namespace Unity.MLAgents
{
    public class Agent : MonoBehaviour
    {
        bool episodeNeeded;
        float reward;

        public int CompletedEpisodes { get; private set; }
        public float CumulativeReward { get; private set; }

        public virtual void OnEpisodeBegin() { }
        public virtual void CollectObservations(VectorSensor sensor) { }
        public virtual void OnActionReceived(ActionBuffers actions) { }
        public virtual void Heuristic(in ActionBuffers actionsOut) { }

        public float GetCumulativeReward() => CumulativeReward;

        public void SetReward(float value)
        {
            CumulativeReward += value - reward;
            reward = value;
        }

        /// <summary>
        /// Only marks a new episode as due, so OnEpisodeBegin runs at the next LateUpdate;
        /// ML-Agents resets the agent and calls OnEpisodeBegin inside EndEpisode itself.
        /// </summary>
        public void EndEpisode()
        {
            CompletedEpisodes++;
            episodeNeeded = true;
        }

        protected virtual void OnEnable() { episodeNeeded = true; }

        protected virtual void OnDisable() { }

        /// <summary>
        /// The academy's step: a new episode where one is due, observations, the heuristic's actions.
        /// </summary>
        void LateUpdate()
        {
            if (Time.timeScale == 0) return;
            if (episodeNeeded)
            {
                episodeNeeded = false;
                CumulativeReward = 0;
                OnEpisodeBegin();
            }
            reward = 0;
            CollectObservations(new VectorSensor());
            // Always two continuous actions and no discrete ones; ML-Agents sizes the action
            // buffers from the agent's behavior parameters.
            ActionBuffers actions = new ActionBuffers(new float[2]);
            Heuristic(in actions);
            OnActionReceived(actions);
        }
    }
}
