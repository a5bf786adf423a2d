using System;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using ValnoRel.RightPairs.Config;

namespace ValnoRel.RightPairs
{
    /// <summary>
    /// 측정 방법들의 모임 (List<Measurement> 상속)
    /// </summary>
    public class MeasureCollection : List<Measurement>
    {

    }
    /// <summary>
    /// ValuePair에 있는 지표 데이터를 이용하여 수치를 계산하는 클래스
    /// </summary>
    public class Calculation
    {
        /// <summary>
        /// 상관관계 계산
        /// 검치 기준점으로 부터 이전 noOfData 개 만큼 데이터를 이용함.
        /// </summary>
        /// <param name="valuePair">지표 데이터셋</param>
        /// <param name="valueType">지표 데이터을 가져오는 방식(가격/지수화)</param>
        /// <param name="lastDate">검치 기준점</param>
        /// <param name="noOfData">사용하는 데이터 수</param>
        /// <param name="cov">공분산 값</param>
        /// <param name="correl">상관계수</param>
        /// <returns></returns>
        public static CalculationResult Correlation(ValuePairCollection valuePair, ValueType valueType, DateTime lastDate, int noOfData, out double cov, out double correl)
        {
            CalculationResult result = new CalculationResult();
            double[] x, y;
            // GetXY returns false when there is not enough data for the requested count; the
            // result then reports a length error instead of statistics.
            if (valuePair.GetXY(valueType, lastDate, noOfData, out x, out y))
            {
                Mathematics.Statistics.Correlation(x, y, out cov, out correl);
                result.Add(Measurement.Covariance, cov);
                result.Add(Measurement.Correlation, correl);
                // If the series differ in length, the shorter one is taken as the count of points
                // used.
                result.DataPoints = Math.Min(x.Length,y.Length);
                result.valueType = valueType;
            }
            else
            {
                result.isDataLengthError = true;
                // Out parameters must be assigned on every path, so zeros stand in on failure;
                // check isDataLengthError instead of trusting these values.
                cov = 0;
                correl = 0;
            }
            return result;
        }
    }
    /// <summary>
    /// Holds each computed measure keyed by Measurement. On a data-length error it holds no
    /// entries, so indexing it throws KeyNotFoundException.
    /// </summary>
    public class CalculationResult : Dictionary<Measurement, double>
    {
        public int DataPoints=0;
        public ValueType valueType;
        /// <summary>
        /// The only error condition currently reported is the data-length failure.
        /// </summary>
        public bool isError {
            get
            {
                return isDataLengthError;
            }
        }
        public bool isDataLengthError = false;
    }
    public class AgentMessageEventArgs : EventArgs
    {
        public RPAgent Agent;
        public string Message;

        public AgentMessageEventArgs(RPAgent agent, string msg)
        {
            Agent = agent;
            Message = msg;
        }
    }
    public class TaskMessageEventArgs : AgentMessageEventArgs
    {
        public int TaskId;
        public TaskMessageEventArgs(RPAgent agent, int taskId, string msg)
            : base(agent, msg)
        {
            TaskId = taskId;
        }
    }
}
