namespace SP48
{
    using System;
    using NAudio.Wave;
    
    /// <summary>
    /// AY signal sound provider.
    /// </summary>
    public class AYSignal : WaveProvider32
    {
        #region Private constants
        
        /// <summary>
        /// Sample rate, samples per second.
        /// </summary>
        private const int SampleRate = 17734 * 10;
        
        /// <summary>
        /// T-States per sample of generated sound.
        /// </summary>
        private const int TStatesPerSample = 20;

        /// <summary>
        /// Number of channels in WAV output.
        /// </summary>
        private const int Channels = 2;

        /// <summary>
        /// Maximum amplitude factor.
        /// </summary>
        private const int MaxAmplitude = 16;

        /// <summary>
        /// Volume factor.
        /// </summary>
        private const float AmplitudeFactor = 0.5f;
        
        /// <summary>
        /// Real volume factors for each of the AY amplitude values.
        /// </summary>
        private static readonly float[] AmplitudeFactors =
        {
            0.000f, 0.010f, 0.014f, 0.021f, 0.031f, 0.046f, 0.064f, 0.107f,
            0.127f, 0.205f, 0.292f, 0.373f, 0.493f, 0.635f, 0.806f, 1.000f
        };

        #endregion

        #region Private attributes

        /// <summary>
        /// Multimedia class for time measurements and frame detection.
        /// </summary>
        private readonly Multimedia.Timer _mmTimer;
        
        /// <summary>
        /// Program T-States counter.
        /// </summary>
        private readonly TStateCounter _tStateCounter;

        /// <summary>
        /// Queue of sound synchornization events.
        /// </summary>
        private AYInstructionQueueEntry[] _instructionQueue;

        /// <summary>
        /// Taken by Read (the audio thread) and NewFrame (the timer thread) around the queue and its positions.
        /// </summary>
        private readonly object _queueLock = new object();
        
        /// <summary>
        /// Next position in the sound synchronization queue to store 
        /// a sound synchronization event.
        /// </summary>
        private int _nextWritePos;
        
        /// <summary>
        /// Next position in the sound synchronization queue to read 
        /// a sound synchronization event.
        /// </summary>
        private int _nextReadPos;
        
        /// <summary>
        /// Current sample number.        
        /// </summary>
        private int _currentSampleNumber;
        
        /// <summary>
        /// Next tone signal phase angle.
        /// </summary>
        private double _phaseAngleTone;

        /// <summary>
        /// Next noise signal phase angle;
        /// </summary>
        private double _phaseAngleNoise;
        
        /// <summary>
        /// Next tone signal phase angle increment.
        /// </summary>
        private double _phaseAngleIncrementTone;
        
        /// <summary>
        /// Next noise signal phase angle increment;
        /// </summary>
        private double _phaseAngleIncrementNoise;

        /// <summary>
        /// Tone signal flag.
        /// </summary>
        private bool _toneSignalOn;

        /// <summary>
        /// Noise signal flag.
        /// </summary>
        private bool _noiseSignalOn;

        /// <summary>
        /// Left channel volume (used by Balance property).
        /// </summary>
        private float _leftVolume;

        /// <summary>
        /// Right channel volume (used by Balance property).
        /// </summary>
        private float _rightVolume;

        /// <summary>
        /// Current frequency of the tone signal.
        /// </summary>
        private double _currentFrequencyTone;

        /// <summary>
        /// Current frequency of the noise signal.
        /// </summary>
        private double _currentFrequencyNoise;
        
        /// <summary>
        /// Current amplitude of the AY channel.
        /// </summary>
        private int _amplitude;
        
        /// <summary>
        /// Calculated noise data.
        /// </summary>
        private readonly AYNoiseData _noiseData;

        /// <summary>
        /// Current noise value - first noise.
        /// </summary>
        private int _noise1;
        
        /// <summary>
        /// Current noise value - second noise.
        /// </summary>
        private int _noise2;
        
        /// <summary>
        /// Initial envelope amplitude.
        /// </summary>
        private int _initialAmplitude;
        
        /// <summary>
        /// Current envelope amplitude.
        /// </summary>
        private double _envelopeAmplitude;
        
        /// <summary>
        /// Current envelope period.
        /// </summary>
        private double _envelopePeriod;
        
        /// <summary>
        /// Current envelope shape.
        /// </summary>
        private byte _envelopeShape;
        
        /// <summary>
        /// Current envelope step.
        /// </summary>
        private double _envelopeStep;
        
        /// <summary>
        /// Envelope state.
        /// </summary>
        private bool _envelopeOn;
        
        /// <summary>
        /// Current envelope direction.
        /// </summary>
        private int _envelopeDirection;

        #endregion

        #region Ctor

        /// <summary>
        /// AYSignal constructor.
        /// </summary>
        public AYSignal(float leftVolume, float rightVolume, AYNoiseData noiseData,
            TStateCounter tStateCounter, Multimedia.Timer mmTimer)
        {
            // Values outside 0.0–1.0 are dropped by SetBalance, so an out-of-range argument here
            // leaves that channel at its default volume of 0, which is silent.
            this.SetBalance(leftVolume, rightVolume);
            this._noiseData = noiseData;
            
            this._tStateCounter = tStateCounter;
            this._mmTimer = mmTimer;
            // Sets a stereo 32-bit float format at 177340 samples per second (17734 × 10). The
            // phase and envelope step calculations divide by WaveFormat.SampleRate, so this must
            // run before any instruction is executed.
            this.SetWaveFormat(SampleRate, Channels);
            // Starting capacity. ReceiveInstruction doubles it when full, and NewFrame replaces it
            // with a fresh 2000-entry array every frame.
            this._instructionQueue = new AYInstructionQueueEntry[2000];
            
            // Each timer tick ends a frame. NewFrame then flushes whatever is still queued and
            // restarts sample numbering at zero.
            this._mmTimer.Tick += new EventHandler(this.NewFrame);
        }

        #endregion

        #region Public properties

        /// <summary>
        /// Mute sound.
        /// </summary>
        public bool Mute { get; set; }

        #endregion

        #region Public methods        
                
        /// <summary>
        /// Receives an AY instruction. Adds to the instruction queue.
        /// </summary>
        /// <param name="instruction">Instruction code.</param>
        /// <param name="parameter">Instruction parameter.</param>
        public void ReceiveInstruction(int instruction, double parameter)
        {
            // Doubles on overflow, so a busy frame grows to 2000, 4000, then 8000 entries and
            // nothing is dropped.
            if(this._nextWritePos == this._instructionQueue.Length)
            {
                Array.Resize(ref this._instructionQueue, this._instructionQueue.Length * 2);
            }

            // Stamps the instruction with the output sample at which it takes effect, using
            // integer division of the frame T-state count. For example, 1019 T-states gives sample
            // 50 (1019 / 20), and so does 1000.
            this._instructionQueue[this._nextWritePos] = 
                new AYInstructionQueueEntry()
            {
                SampleNumber = this._tStateCounter.FrameTStates / TStatesPerSample,
                InstructionNumber = instruction,
                Parameter = parameter
            };

            this._nextWritePos++;
        }

        /// <summary>
        /// Balances the sound.
        /// </summary>
        /// <param name="leftVolume">Left channel volume in the range 0.0 - 1.0.</param>
        /// <param name="rightVolume">Right channel volume in the range 0.0 - 1.0.</param>
        public void SetBalance(float leftVolume, float rightVolume)
        {
            // Out-of-range values are ignored rather than clamped, so the previous volume stays in
            // force.
            if(leftVolume >= 0.0f && leftVolume <= 1.0f)
            {
                this._leftVolume = leftVolume;
            }
            
            if(rightVolume >= 0.0f && rightVolume <= 1.0f)
            {
                this._rightVolume = rightVolume;
            }
        }

        /// <summary>
        /// Reads and sets the next block of samples in the buffer. Implements the
        /// WaveProvider32 interface.
        /// </summary>
        /// <param name="buffer">Sample buffer.</param>
        /// <param name="offset">Start position in the sample buffer.</param>
        /// <param name="sampleCount">Number of samples to read.</param>
        public override int Read(float[] buffer, int offset, int sampleCount)
        {
            // sampleCount counts floats, not frames. Each pass writes a left and a right value, so
            // 1024 floats are 512 generated samples. The envelope and both phases advance once per
            // pass, whether muted or not.
            float sample;
            // Declared outside the loop so a signal keeps its last level between passes.
            int sampleTone = 0;
            int sampleNoise = 0;
            
            for(int n = 0; n < sampleCount; n += Channels)
            {
                sample = 0.0f;

                // While muted, the queue is not drained and the sample counter stops, so queued
                // instructions wait for NewFrame to execute them.
                if(!this.Mute)
                {
                    lock(this._queueLock)
                    {
                        // Runs every instruction whose sample number has been reached, in queue
                        // order, and stops at the first one still in the future.
                        while(this._nextReadPos < this._nextWritePos &&
                            this._instructionQueue[this._nextReadPos] != null && 
                            this._currentSampleNumber >= this._instructionQueue[this._nextReadPos].SampleNumber)
                        {
                            this.ExecuteInstruction();
                            this._nextReadPos++;
                        }
                    }

                    int mixedSample;

                    if(this._toneSignalOn)
                    {
                        // Square wave with 50% duty: high for the first half of each phase turn.
                        if(this._phaseAngleTone < Math.PI)
                        {
                            sampleTone = 1;
                        }
                        else
                        {
                            sampleTone = 0;
                        }
                    }
                    
                    if(this._noiseSignalOn)
                    {
                        // Each noise period uses two values from the noise generator, one for each
                        // half-turn.
                        if(this._phaseAngleNoise < Math.PI)
                        {
                            sampleNoise = this._noise1;
                        }
                        else
                        {
                            sampleNoise = this._noise2;
                        }
                    }
                    
                    if(this._noiseSignalOn && this._toneSignalOn)
                    {
                        // With both sources on, the output is high only where tone and noise are
                        // both high.
                        mixedSample = sampleTone & sampleNoise;
                    }
                    else if(!this._noiseSignalOn && !this._toneSignalOn)
                    {
                        mixedSample = 1; // Avoids silence when there is nothing on.
                    }
                    else
                    {
                        mixedSample = this._toneSignalOn ? sampleTone : sampleNoise;
                    }

                    // Maps 0 to -1 so the wave swings symmetrically around zero instead of between
                    // 0 and +1.
                    if(mixedSample == 0) 
                    {
                        mixedSample = -1;
                    }

                    if(this._envelopeOn)
                    {
                        // The envelope runs from 0 to 16 and may overshoot by one step, but
                        // AmplitudeFactors has only 16 entries. The level is therefore floored and
                        // clamped to 0–15; for example, 16.0 gives 15, 7.9 gives 7 and -0.3 gives
                        // 0.
                        int calculatedAmplitude = Convert.ToInt32(Math.Floor(this._envelopeAmplitude));
                        this._amplitude = 
                            calculatedAmplitude < 0 ? 
                                0 : calculatedAmplitude > 15 ? 15 : calculatedAmplitude;                        
                    }

                    // With the envelope off, _amplitude comes straight from SetAmplitude and must
                    // be 0–15 to index the table.
                    sample = mixedSample * AmplitudeFactors[this._amplitude];
                    // Counts only unmuted samples. It is the clock compared against the queued
                    // SampleNumber values.
                    this._currentSampleNumber++;
                }
                
                // Has to run after the sound generation purge to ensure the
                // envelope runs alright all the time.
                if(this._envelopeOn)
                {
                    // One step per generated sample, so a full 0–16 sweep lasts _envelopePeriod
                    // seconds (see UpdateEnvelopePeriod).
                    this._envelopeAmplitude += this._envelopeDirection * this._envelopeStep;
                    
                    switch(this._envelopeShape)
                    {                        
                        // Shapes 0x00–0x03 fall once from 16 and then hold at 0. The zero step
                        // keeps the level from moving again.
                        case 0x00: // 0000.
                        {
                            if(this._envelopeAmplitude < 0)
                            {
                                this._envelopeAmplitude = 0;
                                this._envelopeStep = 0;
                            }

                            break;                        
                        }
                        
                        case 0x01: // 0001.
                        {
                            if(this._envelopeAmplitude < 0)
                            {
                                this._envelopeAmplitude = 0;
                                this._envelopeStep = 0;
                            }

                            break;                        
                        }
                        
                        case 0x02: // 0010.
                        {
                            if(this._envelopeAmplitude < 0)
                            {
                                this._envelopeAmplitude = 0;
                                this._envelopeStep = 0;
                            }

                            break;                        
                        }
                        
                        case 0x03: // 0011.
                        {
                            if(this._envelopeAmplitude < 0)
                            {
                                this._envelopeAmplitude = 0;
                                this._envelopeStep = 0;
                            }

                            break;                        
                        }
                        
                        // Shapes 0x04–0x07 rise once from 0, then drop to 0 and hold there.
                        case 0x04: // 0100.
                        {
                            if(this._envelopeAmplitude > AYSignal.MaxAmplitude)
                            {
                                this._envelopeAmplitude = 0;
                                this._envelopeStep = 0;
                            }

                            break;
                        }
                        
                        case 0x05: // 0101.
                        {
                            if(this._envelopeAmplitude > AYSignal.MaxAmplitude)
                            {
                                this._envelopeAmplitude = 0;
                                this._envelopeStep = 0;
                            }

                            break;
                        }
                        
                        case 0x06: // 0110.
                        {
                            if(this._envelopeAmplitude > AYSignal.MaxAmplitude)
                            {
                                this._envelopeAmplitude = 0;
                                this._envelopeStep = 0;
                            }

                            break;
                        }
                        
                        case 0x07: // 0111.
                        {
                            if(this._envelopeAmplitude > AYSignal.MaxAmplitude)
                            {
                                this._envelopeAmplitude = 0;
                                this._envelopeStep = 0;
                            }

                            break;
                        }
                        
                        case 0x08: // 1000.
                        {
                            // Falling sawtooth: on passing 0 the level jumps back to 16 and falls
                            // again at the same step.
                            if(this._envelopeAmplitude < 0)
                            {
                                this._envelopeAmplitude = AYSignal.MaxAmplitude;                            
                                // No need to adjust step here.
                            }                            
                            break;
                        }                        
                        
                        case 0x09: // 1001.
                        {
                             if(this._envelopeAmplitude < 0)
                             {
                                 this._envelopeAmplitude = 0;
                                 this._envelopeStep = 0;
                             }
                             break;
                        }
                        
                        case 0x0A: // 1010.
                        {
                            // Triangle: the direction flips once the level leaves 0–16. The
                            // overshoot of up to one step is absorbed by the clamp before the
                            // table lookup.
                            if(this._envelopeAmplitude < 0 || this._envelopeAmplitude > AYSignal.MaxAmplitude)
                            {
                                // Changes envelope direction.
                                this._envelopeDirection = -this._envelopeDirection;
                            }
                            
                            // No need to adjust step here.
                            break;
                        }
                        
                        case 0x0B: // 1011.
                        {
                            // Falls once, then jumps to 16 and holds.
                            if(this._envelopeAmplitude < 0)
                            {
                                this._envelopeAmplitude = AYSignal.MaxAmplitude;
                                this._envelopeStep = 0;
                            }

                            break;
                        }
                        
                        case 0x0C: // 1100.
                        {
                            // Rising sawtooth: on passing 16 the level wraps to 0 and rises again.
                            if(this._envelopeAmplitude > AYSignal.MaxAmplitude)
                            {
                                this._envelopeAmplitude = 0;
                            }

                            break;
                        }
                        
                        case 0x0D: // 1101.
                        {
                            // Rises once and holds at 16, which plays as table entry 15.
                            if(this._envelopeAmplitude > AYSignal.MaxAmplitude)
                            {
                                this._envelopeAmplitude = AYSignal.MaxAmplitude;
                                this._envelopeStep = 0;
                            }

                            break;
                        }
                        
                        case 0x0E: // 1110.
                        {
                            // Same triangle as 0x0A, but ResetEnvelope starts it at 0 going up.
                            if(this._envelopeAmplitude < 0 || this._envelopeAmplitude > AYSignal.MaxAmplitude)
                            {
                                // Changes envelope direction.
                                this._envelopeDirection = -this._envelopeDirection;
                            }
                            
                            // No need to adjust step here.
                            break;
                        }
                        
                        case 0x0F: // 1111.
                        {
                            if(this._envelopeAmplitude > AYSignal.MaxAmplitude)
                            {
                                this._envelopeAmplitude = 0;
                                this._envelopeStep = 0;
                            }

                            break;
                        }
                        
                        default:
                        {
                            break;
                        }
                    }                    
                }

                // Peak output is 0.5 × channel volume, because samples are ±1 times a table factor
                // of at most 1.
                buffer[n + offset] = sample * this._leftVolume * AmplitudeFactor;
                buffer[n + 1 + offset] = sample * this._rightVolume * AmplitudeFactor;

                this._phaseAngleTone += this._phaseAngleIncrementTone;
                
                // A single subtraction keeps the phase within 0–2π only while the increment is
                // below 2π, that is, while the frequency is below the sample rate.
                if(this._phaseAngleTone >= 2 * Math.PI)
                {
                    this._phaseAngleTone -= (2 * Math.PI);
                }

                // Updates noise phase angle.
                this._phaseAngleNoise += this._phaseAngleIncrementNoise;
                
                if(this._phaseAngleNoise >= 2 * Math.PI)
                {
                    this._phaseAngleNoise -= (2 * Math.PI);
                    // A fresh pair of noise values is drawn only when the noise phase completes a
                    // turn, so the noise frequency sets how often the level can change.
                    this._noise1 = this._noiseData.NextNoiseValue();
                    this._noise2 = this._noiseData.NextNoiseValue();
                }
            }

            // Always reports the full count, so the stream never ends.
            return sampleCount;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Executes the current AY instruction.
        /// </summary>
        private void ExecuteInstruction()
        {
            // Unknown instruction numbers fall through the switch and change nothing.
            if(this._instructionQueue[this._nextReadPos] != null)
            {
                int instruction = this._instructionQueue[this._nextReadPos].InstructionNumber;
                double parameter = this._instructionQueue[this._nextReadPos].Parameter;
                
                switch(instruction)
                {
                    case 1:						
						// The parameter is a double and is truncated by the cast, here and for the
						// shape.
						this.SetAmplitude((int) parameter);
						break;
					
                    case 2:						
						this.SetFrequencyTone(parameter);
						break;
					
                    case 3:						
						this.SetFrequencyNoise(parameter);
						break;
					
                    case 4:						
						this.SetEnvelopeShape((byte) parameter);
						break;
					
                    case 5:						
						this.SetEnvelopePeriod(parameter);
						break;
					
                    case 6:						
						this.SetToneSignalOn();
						break;
					
                    case 7:						
						this.SetNoiseSignalOn();
						break;
					
                    case 8:						
						this.SetToneSignalOff();
						break;
					
                    case 9:						
						this.SetNoiseSignalOff();
						break;
					
                    case 10:					
						this.EnvelopeStart();
						break;
					
                    case 11:					
						this.EnvelopeStop();
						break;
                }
            }
        }

        /// <summary>
        /// Processes events at end of frame.
        /// </summary>
        private void NewFrame(object sender, EventArgs e)
        {
            // Runs under the same lock as Read, so the audio thread never sees the queue
            // half-replaced.
            lock(this._queueLock)
            {
                // Everything still queued is executed regardless of its sample number. The state
                // entering the next frame therefore reflects every instruction of this one, even
                // when playback lags.
                while(this._nextReadPos < this._nextWritePos)
                {
                    this.ExecuteInstruction();
                    this._nextReadPos++;
                }

                // A fresh array rather than reuse, so capacity grown during a busy frame does not
                // carry over.
                this._instructionQueue = new AYInstructionQueueEntry[2000];
                this._nextWritePos = 0;
                this._nextReadPos = 0;
                // Sample numbers are counted from zero again for instructions queued after this
                // point.
                this._currentSampleNumber = 0;
            }
        }

        /// <summary>
        /// Sets the volume of the signal.
        /// </summary>
        /// <param name="amplitude">Volume to set (0 - 15).</param>
        private void SetAmplitude(int amplitude)
        {
            this._amplitude = amplitude;
        }

        /// <summary>
        /// Sets the tone signal frequency.
        /// </summary>
        /// <param name="frequency">Freqeuncy value.</param>
        private void SetFrequencyTone(double frequency)
        {
            // An unchanged frequency leaves the increment alone. The phase is never reset here, so
            // a change takes effect without restarting the wave.
            if(frequency != this._currentFrequencyTone)
            {
                // Radians per sample. For example, 440 Hz gives 2π × 440 / 177340 ≈ 0.0156, about
                // 403 samples per cycle.
                this._phaseAngleIncrementTone = (2d * Math.PI) * frequency / this.WaveFormat.SampleRate;                
                this._currentFrequencyTone = frequency;                
            }       
        }

        /// <summary>
        /// Sets the noise signal frequency.
        /// </summary>
        /// <param name="frequency">Freqeuncy value.</param>
        private void SetFrequencyNoise(double frequency)
        {
            if(frequency != this._currentFrequencyNoise)
            {
                this._phaseAngleIncrementNoise = (2d * Math.PI) * frequency / this.WaveFormat.SampleRate;                
                this._currentFrequencyNoise = frequency;                
            }       
        }

        /// <summary>
        /// Sets the envelope shape.
        /// </summary>
        /// <param name="envelopeShape">Envelope shape to set (0 - 15).</param>
        private void SetEnvelopeShape(byte envelopeShape)
        {
            this._envelopeShape = envelopeShape;            
            // Any shape write restarts the envelope from its starting level and direction.
            this.ResetEnvelope();
        }

        /// <summary>
        /// Sets the envelope peiod.
        /// </summary>
        /// <param name="envelopePeriod">Envelope period to set.</param>
        private void SetEnvelopePeriod(double envelopePeriod)
        {
            this._envelopePeriod = envelopePeriod;
            // Only the step changes; the current level and direction carry on.
            this.UpdateEnvelopePeriod();
        }

        /// <summary>
        /// Enables the tone signal.
        /// </summary>
        private void SetToneSignalOn()
        {
            // Only the off-to-on transition restarts the envelope; repeating the instruction while
            // on has no effect.
            if(!this._toneSignalOn)
            {
                this._toneSignalOn = true;
                this.ResetEnvelope();
            }
        }

        /// <summary>
        /// Disables the tone signal.
        /// </summary>
        private void SetToneSignalOff()
        {
            this._toneSignalOn = false;
        }

        /// <summary>
        /// Enables the noise signal.
        /// </summary>
        private void SetNoiseSignalOn()
        {
            // As with the tone, only the off-to-on transition restarts the envelope.
            if(!this._noiseSignalOn)
            {
                this._noiseSignalOn = true;
                this.ResetEnvelope();
            }
        }

        /// <summary>
        /// Disables the noise signal.
        /// </summary>
        private void SetNoiseSignalOff()
        {
            this._noiseSignalOn = false;
        }

        /// <summary>
        /// Starts the envelope.
        /// </summary>
        private void EnvelopeStart()
        {
            // Restarts the envelope only when it was off; a start while running keeps its
            // position.
            if(!this._envelopeOn)
            {
                this._envelopeOn = true;
                this.ResetEnvelope();
            }
        }

        /// <summary>
        /// Stops the envelope.
        /// </summary>       
        private void EnvelopeStop()
        {
            // After stopping, _amplitude keeps the last envelope level until a SetAmplitude
            // instruction arrives.
            this._envelopeOn = false;
        }

        /// <summary>
        /// Updates the envelope step.
        /// </summary>
        private void UpdateEnvelopePeriod()
        {
            // Level units per sample, chosen so that 16 units take _envelopePeriod seconds. For
            // example, 0.05 s gives 16 / (0.05 × 177340) ≈ 0.0018. A period of 0 gives an infinite
            // step.
            this._envelopeStep = AYSignal.MaxAmplitude / (this._envelopePeriod * this.WaveFormat.SampleRate);
        }
        
        /// <summary>
        /// Reset the envelope.
        /// </summary>
        private void ResetEnvelope()
        {
            this.UpdateEnvelopePeriod();
                
            // Falling shapes (0x00–0x03, 0x08–0x0B) start at 16 going down, and rising ones
            // (0x04–0x07, 0x0C–0x0F) start at 0 going up. Other values keep the previous start
            // level and direction.
            switch(this._envelopeShape)
            {
                case 0x00: // 0000.
                {
                    this._initialAmplitude = AYSignal.MaxAmplitude;
                    this._envelopeDirection = -1;
                    break;
                }

                case 0x01: // 0001.
                {
                    this._initialAmplitude = AYSignal.MaxAmplitude;
                    this._envelopeDirection = -1;
                    break;
                }

                case 0x02: // 0010.
                {
                    this._initialAmplitude = AYSignal.MaxAmplitude;
                    this._envelopeDirection = -1;
                    break;
                }

                case 0x03: // 0011.
                {
                    this._initialAmplitude = AYSignal.MaxAmplitude;
                    this._envelopeDirection = -1;
                    break;
                }

                case 0x04: // 0100.
                {
                    this._initialAmplitude = 0;
                    this._envelopeDirection = 1;
                    break;
                }

                case 0x05: // 0101.
                {
                    this._initialAmplitude = 0;
                    this._envelopeDirection = 1;
                    break;
                }

                case 0x06: // 0110.
                {
                    this._initialAmplitude = 0;
                    this._envelopeDirection = 1;
                    break;
                }

                case 0x07: // 0111.
                {
                    this._initialAmplitude = 0;
                    this._envelopeDirection = 1;
                    break;
                }

                case 0x08: // 1000.
                {
                    this._initialAmplitude = AYSignal.MaxAmplitude;
                    this._envelopeDirection = -1;
                    break;
                }

                case 0x09: // 1001.
                {
                    this._initialAmplitude = AYSignal.MaxAmplitude;
                    this._envelopeDirection = -1;
                    break;
                }

                case 0x0A: // 1010.
                {
                    this._initialAmplitude = AYSignal.MaxAmplitude;
                    this._envelopeDirection = -1;
                    break;
                }

                case 0x0B: // 1011.
                {
                    this._initialAmplitude = AYSignal.MaxAmplitude;
                    this._envelopeDirection = -1;
                    break;
                }

                case 0x0C: // 1100.
                {
                    this._initialAmplitude = 0;
                    this._envelopeDirection = 1;
                    break;
                }

                case 0x0D: // 1101.
                {
                    this._initialAmplitude = 0;
                    this._envelopeDirection = 1;
                    break;
                }

                case 0x0E: // 1110.
                {
                    this._initialAmplitude = 0;
                    this._envelopeDirection = 1;
                    break;
                }

                case 0x0F: // 1111.
                {
                    this._initialAmplitude = 0;
                    this._envelopeDirection = 1;
                    break;
                }
            }
            
            this._envelopeAmplitude = this._initialAmplitude;
        }
        
        #endregion
    }

    /// <summary>
    /// Sound synchronisation queue entry.
    /// </summary>
    public class AYInstructionQueueEntry
    {
        /// <summary>
        /// AY chip instruction number.
        /// </summary>
        /// <value>Instruction number.</value>
        public int InstructionNumber { get; set; }
        
        /// <summary>
        /// Sample number at which the instruction is executed.
        /// </summary>
        /// <value>Sample number to be executed.</value>
        public int SampleNumber { get; set; }
        
        /// <summary>
        /// AY chip instruction parameter.
        /// </summary>
        /// <value>Instruction parameter.</value>
        public double Parameter { get; set; }
    }
}
