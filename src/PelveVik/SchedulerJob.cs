/*
 * Immutable pair of a job name and its interval. The parameterless form uses "Default" and 300,
 * and PrintScheduleDetails logs both as one line.
 */
using System;
using PelveVik.Utils;

namespace PelveVik
{
    internal class SchedulerJob
    {
        
        private String name;
        private int scheduletime;

        public int time
        {
            get
            {
                return scheduletime;
            }
        }

        public string JobName
        {
            get
            {
                return name;
            }
        }
        
        public SchedulerJob() 
        {
            
            name = "Default";
            scheduletime = 300;
        }
        
        public SchedulerJob(String sName,int sTime) 
        {
            
            name = sName;
            // sTime is stored without a range check, so zero or negative values pass through.
            scheduletime = sTime;    
        }
        
        public void PrintScheduleDetails(){
            Global.log.PrintText(JobName+" "+time);
            
        }
    }
}
