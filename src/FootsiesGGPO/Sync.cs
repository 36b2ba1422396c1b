namespace FootsiesGGPO
{
    /// <summary>
    /// The rollback engine of a player session. It keeps one InputQueue per player, a ring of
    /// saved game states, and the frame counter; it hands out confirmed or predicted inputs and,
    /// when a prediction turns out wrong, loads an older state and runs the game forward again
    /// through the advance-frame callback.
    /// </summary>
    public class Sync
    {
        /// <summary>
        /// One saved game state. frame is the frame count when it was saved, so loading it puts
        /// the game back before that frame's input was applied. The save callback fills buffer
        /// and checksum in place.
        /// </summary>
        public class SavedFrame
        {
            public int frame = GameInput.NullFrame;
            public int checksum;
            public byte[] buffer;
        }

        GGPOSessionCallbacks _callbacks;
        UdpConnectionStatus[] _local_connect_status;
        InputQueue[] _input_queues;
        SavedFrame[] _saved_frames;
        int _saved_head;
        int _num_players;
        int _max_prediction_frames;
        int _framecount;
        int _last_confirmed_frame;
        bool _rollingback;

        /// <summary>
        /// The saved-state ring holds maxPredictionFrames + 2 states, enough to go back to any
        /// frame the prediction window allows. For example, a window of 10 keeps 12 states.
        /// </summary>
        public Sync(GGPOSessionCallbacks callbacks, int numPlayers, int maxPredictionFrames, UdpConnectionStatus[] localConnectStatus)
        {
            _callbacks = callbacks;
            _num_players = numPlayers;
            _max_prediction_frames = maxPredictionFrames;
            _local_connect_status = localConnectStatus;
            _framecount = 0;
            _last_confirmed_frame = GameInput.NullFrame;
            _rollingback = false;

            _input_queues = new InputQueue[numPlayers];
            for (int i = 0; i < numPlayers; i++)
            {
                _input_queues[i] = new InputQueue(i);
            }

            _saved_frames = new SavedFrame[maxPredictionFrames + 2];
            for (int i = 0; i < _saved_frames.Length; i++)
            {
                _saved_frames[i] = new SavedFrame();
            }
            _saved_head = 0;
        }

        public int GetFrameCount() { return _framecount; }
        public int GetLastConfirmedFrame() { return _last_confirmed_frame; }
        public bool InRollback() { return _rollingback; }

        public void SetFrameDelay(int queue, int delay)
        {
            _input_queues[queue].frame_delay = delay;
        }

        /// <summary>
        /// Inputs up to frame are known for every player, so queue entries before it may go.
        /// </summary>
        public void SetLastConfirmedFrame(int frame)
        {
            _last_confirmed_frame = frame;
            if (_last_confirmed_frame > 0)
            {
                for (int i = 0; i < _num_players; i++)
                {
                    _input_queues[i].DiscardConfirmedFrames(frame - 1);
                }
            }
        }

        /// <summary>
        /// Stamps the input with the current frame and queues it (the queue adds its frame delay
        /// and writes the frame actually used, or -1, back into input.frame). Refused once the
        /// game is a whole prediction window ahead of the last confirmed frame: with a window of
        /// 10, frame 25 is refused while the last confirmed frame is 15.
        /// </summary>
        public bool AddLocalInput(int queue, ref GameInput input)
        {
            int frames_behind = _framecount - _last_confirmed_frame;
            if (_framecount >= _max_prediction_frames && frames_behind >= _max_prediction_frames)
            {
                return false;
            }

            if (_framecount == 0)
            {
                SaveCurrentFrame();
            }

            input.frame = _framecount;
            _input_queues[queue].AddInput(ref input);
            return true;
        }

        /// <summary>
        /// Queues an input whose frame the caller has set, as received from a peer.
        /// </summary>
        public void AddRemoteInput(int queue, ref GameInput input)
        {
            _input_queues[queue].AddInput(ref input);
        }

        /// <summary>
        /// Fills values with every player's input for the current frame, predicted where not yet
        /// known. A disconnected player past its last frame gives 0 and sets its bit in the
        /// returned flags (value 1 for player 1, value 2 for player 2).
        /// </summary>
        public int SynchronizeInputs(ulong[] values)
        {
            int disconnect_flags = 0;
            for (int i = 0; i < _num_players; i++)
            {
                GameInput input = new GameInput(GameInput.NullFrame, 0);
                if (IsDisconnectedAt(i, _framecount))
                {
                    disconnect_flags |= (1 << i);
                }
                else
                {
                    _input_queues[i].GetInput(_framecount, ref input);
                }
                if (i < values.Length)
                {
                    values[i] = input.input;
                }
            }
            return disconnect_flags;
        }

        /// <summary>
        /// Same as SynchronizeInputs but for an already confirmed frame; false when a player's
        /// input for it is no longer (or not yet) stored.
        /// </summary>
        public bool GetConfirmedInputs(ulong[] values, int frame, out int disconnect_flags)
        {
            disconnect_flags = 0;
            for (int i = 0; i < _num_players; i++)
            {
                GameInput input = new GameInput(GameInput.NullFrame, 0);
                if (IsDisconnectedAt(i, frame))
                {
                    disconnect_flags |= (1 << i);
                }
                else if (!_input_queues[i].GetConfirmedInput(frame, ref input))
                {
                    return false;
                }
                if (i < values.Length)
                {
                    values[i] = input.input;
                }
            }
            return true;
        }

        /// <summary>
        /// Rolls back to the earliest wrongly predicted frame of any queue. Returns the number of
        /// frames simulated again, 0 when every prediction held.
        /// </summary>
        public int CheckSimulation()
        {
            int seek_to = GameInput.NullFrame;
            for (int i = 0; i < _num_players; i++)
            {
                int incorrect = _input_queues[i].GetFirstIncorrectFrame();
                if (incorrect != GameInput.NullFrame && (seek_to == GameInput.NullFrame || incorrect < seek_to))
                {
                    seek_to = incorrect;
                }
            }
            if (seek_to == GameInput.NullFrame)
            {
                return 0;
            }
            return AdjustSimulation(seek_to);
        }

        /// <summary>
        /// Loads the state saved at seekTo and calls the advance-frame callback until the frame
        /// count is back where it was. The callback re-enters SynchronizeInputs and
        /// IncrementFrame, so each resimulated frame is saved again. For example, at frame 30 a
        /// seek to 22 loads frame 22 and advances 8 times.
        /// </summary>
        public int AdjustSimulation(int seekTo)
        {
            int count = _framecount - seekTo;
            if (count <= 0)
            {
                for (int i = 0; i < _num_players; i++)
                {
                    _input_queues[i].ResetPrediction(_framecount);
                }
                return 0;
            }

            _rollingback = true;
            if (!LoadFrame(seekTo))
            {
                // The state is gone from the ring; nothing can be redone, so the predictions are
                // simply accepted.
                for (int i = 0; i < _num_players; i++)
                {
                    _input_queues[i].ResetPrediction(_framecount);
                }
                _rollingback = false;
                return 0;
            }

            for (int i = 0; i < _num_players; i++)
            {
                _input_queues[i].ResetPrediction(_framecount);
            }

            for (int i = 0; i < count; i++)
            {
                _callbacks.advanceFrameCallback(0);
            }
            _rollingback = false;
            return count;
        }

        public void IncrementFrame()
        {
            _framecount++;
            SaveCurrentFrame();
        }

        /// <summary>
        /// The state saved at the last confirmed frame, or null when the ring has none.
        /// </summary>
        public SavedFrame GetLastConfirmedSaveFrame()
        {
            return FindSavedFrame(_last_confirmed_frame);
        }

        public SavedFrame GetSaveFrame(int index)
        {
            if (index < 0 || index >= _saved_frames.Length)
            {
                return null;
            }
            return _saved_frames[index];
        }

        private bool IsDisconnectedAt(int queue, int frame)
        {
            return queue < _local_connect_status.Length && _local_connect_status[queue].disconnected &&
                frame > _local_connect_status[queue].last_frame;
        }

        /// <summary>
        /// Reuses the slot at the head: its old buffer goes to the free callback, the frame is
        /// stamped, then the game fills buffer and checksum.
        /// </summary>
        private void SaveCurrentFrame()
        {
            SavedFrame slot = _saved_frames[_saved_head];
            if (slot.buffer != null)
            {
                _callbacks.freeBufferCallback?.Invoke(slot.buffer);
                slot.buffer = null;
            }
            slot.frame = _framecount;
            slot.checksum = 0;
            _callbacks.saveGameStateCallback(slot);
            _saved_head = (_saved_head + 1) % _saved_frames.Length;
        }

        /// <summary>
        /// Restores the saved state of frame through the load callback and makes the slot after it
        /// the next one written.
        /// </summary>
        private bool LoadFrame(int frame)
        {
            if (frame == _framecount)
            {
                return true;
            }
            for (int i = 0; i < _saved_frames.Length; i++)
            {
                SavedFrame slot = _saved_frames[i];
                if (slot.frame == frame && slot.buffer != null)
                {
                    _callbacks.loadGameStateCallback(slot.buffer);
                    _framecount = frame;
                    _saved_head = (i + 1) % _saved_frames.Length;
                    return true;
                }
            }
            return false;
        }

        private SavedFrame FindSavedFrame(int frame)
        {
            if (frame < 0)
            {
                return null;
            }
            for (int i = 0; i < _saved_frames.Length; i++)
            {
                if (_saved_frames[i].frame == frame)
                {
                    return _saved_frames[i];
                }
            }
            return null;
        }
    }
}
